/*
 * Makes deleting a parent document also delete its dependent rows. It does this by switching to
 * cascade delete any foreign key whose properties include the named parent-id property of each
 * line type.
 */
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Assets;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

// حذف زنجیره‌ای سطرهای وابسته همراه با سند مادر.
internal static class CascadeConfig
{
    public static void Configure(ModelBuilder b)
    {
        // Each call pairs a line type with the property that points to its parent. If a line type
        // has no foreign key on that property, the call changes nothing and raises no error.
        Cascade<QuotationLine>(b, x => x.QuotationId);
        Cascade<QuotationCharge>(b, x => x.QuotationId);
        Cascade<SalesInvoiceLine>(b, x => x.SalesInvoiceId);
        Cascade<SalesReturnLine>(b, x => x.SalesReturnId);
        Cascade<StorefrontOrderLine>(b, x => x.StorefrontOrderId);
        Cascade<PurchaseOrderLine>(b, x => x.PurchaseOrderId);
        Cascade<PurchaseLine>(b, x => x.PurchaseId);
        Cascade<PurchaseReturnLine>(b, x => x.PurchaseReturnId);
        Cascade<StockAdjustmentLine>(b, x => x.StockAdjustmentId);
        Cascade<StockTransferLine>(b, x => x.StockTransferId);
        Cascade<ProductionBatchLine>(b, x => x.ProductionBatchId);
        Cascade<ProductionBatchOutput>(b, x => x.ProductionBatchId);
        Cascade<PaymentAllocation>(b, x => x.PaymentId);
        Cascade<PartyWaiverAllocation>(b, x => x.PartyWaiverId);
        Cascade<JournalLine>(b, x => x.JournalEntryId);
        Cascade<PriceListItem>(b, x => x.PriceListId);

        // The same rule applies outside sales, purchasing and stock: salary parts belong to an
        // employee, and payslips belong to a payroll run. Recipients, consignments and appointment
        // lines follow their own parent in the same way.
        Cascade<SalaryComponent>(b, x => x.EmployeeId);
        Cascade<Payslip>(b, x => x.PayrollRunId);
        Cascade<PayslipLine>(b, x => x.PayslipId);
        Cascade<CampaignRecipient>(b, x => x.CampaignId);
        Cascade<CourierConsignment>(b, x => x.ImportBatchId);
        Cascade<AppointmentLine>(b, x => x.AppointmentId);
    }

    /// <summary>
    /// Only the foreign keys already in the model when this runs are changed.
    /// </summary>
    private static void Cascade<TLine>(ModelBuilder b, System.Linq.Expressions.Expression<Func<TLine, object?>> fk)
        where TLine : class
    {
        foreach (var fkMeta in b.Entity<TLine>().Metadata.GetForeignKeys())
        {
            // A lambda that returns a value-type id as object is wrapped in a Convert node, so the
            // member is read from the operand. Any other lambda shape leaves null here and throws
            // while the model is built.
            var name = (fk.Body as System.Linq.Expressions.MemberExpression
                        ?? (fk.Body as System.Linq.Expressions.UnaryExpression)?.Operand
                           as System.Linq.Expressions.MemberExpression)!.Member.Name;
            // Matching is by property name, so a composite key that merely includes this property
            // is also set to cascade.
            if (fkMeta.Properties.Any(p => p.Name == name))
                fkMeta.DeleteBehavior = DeleteBehavior.Cascade;
        }
    }
}
