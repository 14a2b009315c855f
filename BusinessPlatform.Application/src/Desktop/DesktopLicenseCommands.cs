using BusinessPlatform.Application.Billing;
using BusinessPlatform.Domain.Desktop;

namespace BusinessPlatform.Application.Desktop;

// Input da emissão de uma licença. ExpiresAtUtc = null → perpétua.
// Payment é opcional (null) — emitir sem registrar venda é permitido; se presente,
// o ILicensingService abre o pagamento na mesma transação que cria a licença.
public sealed record IssueDesktopLicenseInput(
    string CustomerName,
    string? CustomerPhone,
    string? CustomerEmail,
    string? OrderRef,
    string? Notes,
    string PlanCode,
    int MaxDevices,
    IReadOnlyList<string> Entitlements,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? CloudServicesUntilUtc,
    OfflinePaymentInput? Payment = null,
    int MaxMobileDevices = 0,
    /// <summary>Login usado pelo cliente no app mobile. Quando informado, fica como âncora da licença móvel ("compró móvel depois" funciona automático pra essa conta e, após 30d offline, exige VPN). Quando nulo, âncora = CNPJ da licença desktop (gratuita).</summary>
    string? AccountLogin = null);

// Mudanças parciais numa licença existente. Cada campo nullable marca o que deve
// ser alterado, mantendo os demais intactos — espelha UpdateCatalogProductInput.
// ClearExpiry = true é flag que sobrescreve ExpiresAtUtc (porque `null` no ExpiresAtUtc
// significa "não alterar", não "virar perpétua"). Mesma lógica para CloudServicesUntilUtc.
// `Reason` é opcional quando Status != null; obrigatório quando Status muda para Suspended/Revoked.
public sealed record UpdateDesktopLicenseInput(
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerEmail,
    string? Notes,
    string? PlanCode,
    int? MaxDevices,
    IReadOnlyList<string>? Entitlements,
    DesktopLicenseStatus? Status,
    string? Reason,
    DateTimeOffset? ExpiresAtUtc,
    bool ClearExpiry,
    DateTimeOffset? CloudServicesUntilUtc,
    bool ClearCloudUntil,
    int? MaxMobileDevices = null,
    string? AccountLogin = null);

// Input de revogação. Reason é obrigatório (validado pelo serviço e pelo handler).
// O body é JSON pequeno — espelha o estilo dos outros DTOs de comando do backoffice.
public sealed record RevokeDesktopLicenseInput(string Reason);
