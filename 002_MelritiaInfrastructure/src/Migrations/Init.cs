using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Melritia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class Init : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the Init schema by dropping every table it created. The tables dropped
            // first are the ones that reference others, so the order is significant.
            migrationBuilder.DropTable(
                name: "appointdocs");

            migrationBuilder.DropTable(
                name: "auditlogs");

            migrationBuilder.DropTable(
                name: "cadrefamilies");

            migrationBuilder.DropTable(
                name: "cadrenotes");

            migrationBuilder.DropTable(
                name: "cadrerelations");

            migrationBuilder.DropTable(
                name: "cadreresumes");

            migrationBuilder.DropTable(
                name: "datapackages");

            migrationBuilder.DropTable(
                name: "dictitems");

            migrationBuilder.DropTable(
                name: "materials");

            migrationBuilder.DropTable(
                name: "meetingcadres");

            migrationBuilder.DropTable(
                name: "packagedevices");

            migrationBuilder.DropTable(
                name: "packageitems");

            migrationBuilder.DropTable(
                name: "paddevices");

            migrationBuilder.DropTable(
                name: "pwdhistories");

            migrationBuilder.DropTable(
                name: "sysroles");

            migrationBuilder.DropTable(
                name: "sysuserroles");

            migrationBuilder.DropTable(
                name: "sysusers");

            // The cadres and meetings tables are dropped only after every table above. MySQL
            // refuses to drop a table that a remaining foreign key still points to, so moving
            // these earlier would stop the rollback.
            migrationBuilder.DropTable(
                name: "cadres");

            migrationBuilder.DropTable(
                name: "meetings");

            // The depts table goes last because cadres is dropped before it.
            migrationBuilder.DropTable(
                name: "depts");
        }
    }
}
