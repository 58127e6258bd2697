using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Melritia.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(MelritiaDbContext))]
    [Migration("20261017145115_Init")]
    public partial class Init : Migration
    {
    }
}
