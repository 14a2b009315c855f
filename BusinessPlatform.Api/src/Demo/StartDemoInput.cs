/*
 * Carries the trade name that starting a demo is asked for.
 */
namespace BusinessPlatform.Api.Demo;

public sealed record StartDemoInput(string Trade);
