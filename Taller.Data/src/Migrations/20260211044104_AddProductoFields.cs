using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taller.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddProductoFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
