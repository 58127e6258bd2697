/*
 * Adds a nullable DeletedAt column to appointdocs; Up then fills it with UploadedAt for rows
 * already marked IsDeleted = 1 and leaves the others null.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Melritia.Infrastructure.Migrations
{
    /// <summary>任免文件进回收站的时间：回收站按它满 30 天才清理。</summary>
    [DbContext(typeof(MelritiaDbContext))]
    [Migration("20261214053120_AppointDocDeletedAt")]
    public partial class AppointDocDeletedAt : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "DeletedAt",
                table: "appointdocs",
                type: "datetime(6)",
                nullable: true);
            // 已在回收站里的文件没有删除时间：沿用此前按上传时间计算的期限
            migrationBuilder.Sql("update appointdocs set DeletedAt = UploadedAt where IsDeleted = 1");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every deletion time; running Up again refills deleted
            // rows from UploadedAt only.
            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "appointdocs");
        }
    }
}
