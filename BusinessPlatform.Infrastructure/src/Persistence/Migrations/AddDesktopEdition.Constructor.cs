/*
 * Gives this EF Core migration an empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

public partial class AddDesktopEdition : Migration
{
    /// <summary>
    /// Empty body; construction runs only the Migration base constructor.
    /// </summary>
    public AddDesktopEdition() { }
}
