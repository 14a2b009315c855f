/*
 * Declares an empty public parameterless constructor for the AddCoupons migration, so creating one
 * does no setup.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

public partial class AddCoupons : Migration
{
    public AddCoupons() { }
}
