namespace BusinessPlatform.Application.Public;

/// <summary>Nội dung khách gửi khi đặt hàng: SĐT, các dòng hàng, ghi chú, mã giảm giá, địa chỉ và cờ dùng điểm tích luỹ.</summary>
public sealed record PublicOrderInput(string Phone, IReadOnlyList<PublicOrderLineInput> Lines, string Note, string? CouponCode = null, string? Address = null, bool UseRewardPoints = false);

/// <summary>Kết quả tạo phiếu — chỉ trả các trường an toàn để hiển thị xác nhận (không lộ SĐT đầy đủ hay dữ liệu nhạy cảm).</summary>
public sealed record PublicOrderResult(string Number, decimal Total, int Items);

/// <summary>Một lỗi tồn từng dòng (kho chính / kho TMĐT tuỳ cờ) — client tô đúng dòng & số có sẵn.</summary>
public sealed record PublicStockShortage(Guid ProductId, Guid? VariantId, bool UseSecondary, decimal Available);

/// <summary>Xem trước khuyến mãi trên giỏ: mã giảm giá và/hoặc tiêu điểm tích luỹ, kèm tạm tính, số giảm và tổng.
/// Biết SĐT (<paramref name="Known"/>) thì có thêm <paramref name="MaskedName"/> và số điểm đang có.
/// Thiếu hàng theo dòng nằm trong <paramref name="Shortages"/>.</summary>
public sealed record PublicCouponPreview(string? Code, decimal SubTotal, decimal Discount, decimal Total, bool Valid, string? Reason = null, bool Known = false, string? MaskedName = null, int RewardPoints = 0, decimal RewardValue = 0m, IReadOnlyList<PublicStockShortage>? Shortages = null);
