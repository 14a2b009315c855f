/*
 * Lists fifteen bare action verbs with no "Aegis." area prefix, unlike the stock admin
 * permissions. All holds them in declaration order.
 */
namespace Aegis.Security.Core.Constants;

/// <summary>
/// Generik CRUD və işləmə izinləri.
/// </summary>
public static class GenericPermissions
{
    public const string Create = "Create";
    public const string Read = "Read";
    public const string Update = "Update";
    public const string Delete = "Delete";

    public const string View = "View";
    public const string List = "List";

    public const string Download = "Download";
    public const string Upload = "Upload";
    public const string Export = "Export";
    public const string Import = "Import";

    public const string Approve = "Approve";
    public const string Reject = "Reject";

    public const string Print = "Print";

    public const string Cancel = "Cancel";
    public const string Restore = "Restore";

    /// <summary>
    /// All has exactly fifteen entries, one for each constant declared above.
    /// </summary>
    public static readonly string[] All =
    {
        Create, Read, Update, Delete,
        View, List,
        Download, Upload, Export, Import,
        Approve, Reject,
        Print, Cancel, Restore
    };
}
