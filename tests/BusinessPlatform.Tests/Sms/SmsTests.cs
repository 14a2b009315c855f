/*
 * Checks the SMS package in three areas. It tests phone number normalisation to the 880 form and
 * the Bangladesh mobile check. It tests segment counting and splitting by encoding. It tests the
 * bulk sender's batching and the way gateway answers map to results. The sender runs over an
 * HttpClient whose handler is a fake gateway: it records each request path and body and answers
 * from a queue of canned replies.
 */
using System.Net;
using BusinessPlatform.Sms;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Tests.Sms;

public class SmsTests
{
    /// <summary>
    /// Spaces, dashes, a leading 0, no prefix or a 00 prefix all end as 8801711000000. 01211000000
    /// normalises but is not a valid mobile, and a blank number gives null, which is not valid.
    /// </summary>
    [Theory]
    [InlineData("+880 1711-000000", "8801711000000", true)]
    [InlineData("01711000000", "8801711000000", true)]
    [InlineData("1711000000", "8801711000000", true)]
    [InlineData("008801711000000", "8801711000000", true)]
    [InlineData("01211000000", "8801211000000", false)]
    [InlineData("  ", null, false)]
    public void Numbers_normalise_to_880_and_only_bd_mobiles_pass(string raw, string? expected, bool validMobile)
    {
        var msisdn = Msisdn.Normalize(raw);
        Assert.Equal(expected, msisdn);
        Assert.Equal(validMobile, Msisdn.IsValidBdMobile(msisdn));
    }

    /// <summary>
    /// One GSM-7 segment holds 160 characters and one UCS-2 segment holds 70, so one more character
    /// needs a second segment. '€' takes two GSM-7 septets, so 81 of them need 162 and split in
    /// two. Split's parts must rejoin to the body.
    /// </summary>
    [Theory]
    [InlineData(160, 'a', SmsEncoding.Gsm7, 1)]
    [InlineData(161, 'a', SmsEncoding.Gsm7, 2)]
    [InlineData(81, '€', SmsEncoding.Gsm7, 2)]
    [InlineData(70, 'ক', SmsEncoding.Ucs2, 1)]
    [InlineData(71, 'ক', SmsEncoding.Ucs2, 2)]
    public void Segments_follow_the_encoding_capacity(int length, char c, SmsEncoding encoding, int segments)
    {
        var body = new string(c, length);
        var info = SmsSegments.Measure(body);
        Assert.Equal((encoding, segments), (info.Encoding, info.Segments));
        var parts = SmsSegments.Split(body);
        Assert.Equal(segments, parts.Count);
        Assert.Equal(body, string.Concat(parts));
    }

    [Fact]
    public async Task Batches_are_chunked_and_each_chunk_takes_the_gateway_answer()
    {
        var gateway = new FakeGateway("{\"response_code\":202,\"message_id\":123}", "{\"response_code\":1007}");
        var sender = Sender(gateway, maxPerRequest: 2);

        // With two recipients per request, the two 'Same' messages go out as one smsapi request
        // with comma-joined numbers, and the two different bodies as one smsapimany request.
        var results = await sender.SendBatchAsync(
        [
            new("8801711000001", "Same"), new("8801711000002", "Same"),
            new("8801711000003", "One"), new("8801711000004", "Two"),
        ]);

        Assert.Equal(["/api/smsapi", "/api/smsapimany"], gateway.Paths);
        Assert.Contains("number=8801711000001%2C8801711000002", gateway.Bodies[0]);
        // The first reply's 202 and id 123 mark both of its messages sent. The second reply's code
        // 1007 fails both as a configuration fault.
        Assert.Equal([true, true, false, false], results.Select(r => r.Success));
        Assert.Equal("123", results[0].MessageId);
        Assert.Equal(("1007", true), (results[2].ErrorCode, results[2].IsConfigurationFault));
    }

    [Fact]
    public async Task An_http_failure_is_a_transient_fault_carrying_the_status()
    {
        // A 503 reply gives error code 503, and it is not a configuration fault.
        var result = await Sender(new FakeGateway(HttpStatusCode.ServiceUnavailable)).SendAsync(new("8801711000001", "Hi"));
        Assert.Equal((false, "503", false), (result.Success, result.ErrorCode, result.IsConfigurationFault));
    }

    private static BulkSmsBdSender Sender(FakeGateway gateway, int maxPerRequest = 300) =>
        new(new HttpClient(gateway), Options.Create(new SmsOptions
        {
            ApiKey = "key", SenderId = "8809600000000", BaseUrl = "http://127.0.0.1:9/", MaxRecipientsPerRequest = maxPerRequest,
        }), NullLogger<BulkSmsBdSender>.Instance);

    /// <summary>Answers each request with the next canned reply, recording what was posted.</summary>
    private sealed class FakeGateway : HttpMessageHandler
    {
        private readonly Queue<string> _replies;
        private readonly HttpStatusCode _status;
        public List<string> Paths { get; } = [];
        public List<string> Bodies { get; } = [];

        public FakeGateway(params string[] replies) => (_replies, _status) = (new(replies), HttpStatusCode.OK);
        /// <summary>
        /// Queues one reply so the single request is answered with the given status. A request
        /// beyond the queued replies would throw on Dequeue.
        /// </summary>
        public FakeGateway(HttpStatusCode status) => (_replies, _status) = (new(["down"]), status);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            Bodies.Add(await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(_status) { Content = new StringContent(_replies.Dequeue()) };
        }
    }
}
