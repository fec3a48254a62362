using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Taller.Data;

#nullable disable

namespace Taller.Data.Migrations
{
    [DbContext(typeof(TallerDbContext))]
    [Migration("20260211044104_AddProductoFields")]
    partial class AddProductoFields
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "9.0.1");
        }
    }
}
