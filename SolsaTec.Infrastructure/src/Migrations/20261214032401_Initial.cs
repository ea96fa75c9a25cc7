/*
 * Up builds the whole initial schema: the Guid-keyed Identity tables, then the rule,
 * compiled-rule, pause, license and violation tables, then the indexes. A table with a foreign key
 * is created only after the table it points to, so AspNetRoles, AspNetUsers and ControlRules come
 * before their child tables. Down drops every table in reverse dependency order, each child before
 * its parent, so no foreign key blocks a drop. Column types and nullability mirror the entity
 * classes and the settings in AppDbContext, so a change to either needs a matching schema change.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SolsaTec.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Roles are keyed by Guid to match AppRole; Name and NormalizedName are capped at 256
            // characters so NormalizedName can carry the unique RoleNameIndex created below, which
            // SQL Server does not allow on nvarchar(max).
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // This key is the principal for AspNetRoleClaims and AspNetUserRoles, and both
                    // cascade on delete.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // DisplayName, IsActive and LastLoginAt come from AppUser, and the rest are the
            // standard Identity user columns. DisplayName is NOT NULL because the property is a
            // non-nullable string defaulting to empty, while LastLoginAt is nullable to match its
            // DateTime? type.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SecurityStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "bit", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "bit", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Every user-owned Identity table below cascades from this key, so deleting a
                    // user removes its claims, logins, role memberships and tokens.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Id has no default, so each insert must supply it. There is no foreign key to
            // ControlRuleClauses, so the database does not remove a compiled row when its clause
            // goes. Only the five optional expression and predicate columns allow NULL, so an
            // insert missing any other value fails.
            migrationBuilder.CreateTable(
                name: "CompiledRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CompanyCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TableName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsValidated = table.Column<bool>(type: "bit", nullable: false),
                    AppliesWithoutMikroSession = table.Column<bool>(type: "bit", nullable: false),
                    AppliesToSystemUser = table.Column<bool>(type: "bit", nullable: false),
                    TablePaused = table.Column<bool>(type: "bit", nullable: false),
                    IdentityColumn = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ViolationPredicate = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MessageExpression = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UserScopePredicate = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OnInsert = table.Column<bool>(type: "bit", nullable: false),
                    OnUpdate = table.Column<bool>(type: "bit", nullable: false),
                    OnDelete = table.Column<bool>(type: "bit", nullable: false),
                    ExtensionJoin = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RecordLabelExpression = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    MeaningfulChangePredicate = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ValueSnapshotExpression = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SortOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is indexed; nvarchar(max) columns such as CompanyCode or TableName
                    // cannot be index keys.
                    table.PrimaryKey("PK_CompiledRules", x => x.Id);
                });

            // Parent of ControlRuleClauses. ScopeJson and the three list columns are nullable
            // text, so a rule may carry none of them; CreatedAt is required while UpdatedAt may
            // stay NULL.
            migrationBuilder.CreateTable(
                name: "ControlRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TableName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ScopeJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserScope = table.Column<int>(type: "int", nullable: false),
                    UserNumbersCsv = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RoleNumbersCsv = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IgnoredFieldsCsv = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    AppliesWithoutMikroSession = table.Column<bool>(type: "bit", nullable: false),
                    AppliesToSystemUser = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Principal for ControlRuleClauses.ControlRuleId, whose foreign key cascades
                    // to match the cascade set in AppDbContext.
                    table.PrimaryKey("PK_ControlRules", x => x.Id);
                });

            // Nothing here makes CompanyCode plus TableName unique, so the database accepts
            // several pause rows for the same table; PausedBy and Reason are optional.
            migrationBuilder.CreateTable(
                name: "TablePauses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TableName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PausedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PausedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Reason = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Keyed by its own Guid, not by company and table.
                    table.PrimaryKey("PK_TablePauses", x => x.Id);
                });

            // Module is nvarchar(450) because it is the primary key: 450 two-byte characters make
            // 900 bytes, the SQL Server limit for a clustered index key. Code, Token and
            // ActivatedAt are required; the check, drop and stop columns are nullable.
            migrationBuilder.CreateTable(
                name: "tblLisans",
                columns: table => new
                {
                    Module = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Token = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ActivatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastCheckAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastCheckStatus = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastCheckDetail = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DroppedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DroppedReason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ControlsStoppedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // One row per module: a second insert with the same Module value fails with a
                    // duplicate-key error.
                    table.PrimaryKey("PK_tblLisans", x => x.Module);
                });

            // Id is a bigint IDENTITY(1, 1), so the first row gets 1, the next 2, without the
            // inserter naming the column. RuleId is nullable with no foreign key, so a violation
            // row outlives its rule and RuleName still holds the name. Operation is a tinyint, so
            // it holds 0 to 255.
            migrationBuilder.CreateTable(
                name: "Violations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RuleId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CompanyCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TableName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RuleName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OccurredAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Operation = table.Column<byte>(type: "tinyint", nullable: false),
                    UserNo = table.Column<int>(type: "int", nullable: true),
                    RecordLabel = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Error = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FieldValues = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Only the identity Id is indexed, so filtering by company, table, rule or
                    // time scans the table.
                    table.PrimaryKey("PK_Violations", x => x.Id);
                });

            // Created after AspNetRoles because its RoleId foreign key must point at an existing
            // table.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClaimType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClaimValue = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Int identity key, unlike the Guid keys of roles and users.
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // Cascade: deleting a role deletes its claims.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Depends on AspNetUsers, so it is created after that table.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClaimType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClaimValue = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Int identity key, so a user may hold any number of claims, duplicates
                    // included.
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // Cascade: deleting a user deletes its claims.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both key parts are nvarchar(450) so they can form the composite primary key, which
            // nvarchar(max) could not.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ProviderKey = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // Provider plus provider key, so one external login maps to at most one user.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    // Cascade: deleting a user removes its external logins.
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles with no columns of its own.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // A user holds a given role at most once; a second identical row fails.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Deleting a role removes every membership in it.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user removes all of that user's memberships, so with both
                    // cascades a row goes with either side.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One value per user, provider and token name.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LoginProvider = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Three-part key, so a second row with the same user, provider and name fails.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    // Cascade: deleting a user removes its tokens.
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last among the tables because its foreign key points at ControlRules.
            // MessageTemplate is required; AssertionJson, BrokenReason, LastElapsedMs and
            // LastCheckedAt may be NULL, LastElapsedMs matching the long? ElapsedMs of
            // ClauseResult. Operations, Mode and Validation are stored as plain ints.
            migrationBuilder.CreateTable(
                name: "ControlRuleClauses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ControlRuleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    AssertionJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Operations = table.Column<int>(type: "int", nullable: false),
                    MessageTemplate = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Mode = table.Column<int>(type: "int", nullable: false),
                    Validation = table.Column<int>(type: "int", nullable: false),
                    IsBroken = table.Column<bool>(type: "bit", nullable: false),
                    BrokenReason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastElapsedMs = table.Column<long>(type: "bigint", nullable: true),
                    LastCheckedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // SortOrder carries no uniqueness, so two clauses of one rule can share a
                    // position.
                    table.PrimaryKey("PK_ControlRuleClauses", x => x.Id);
                    // Cascade: deleting a control rule deletes all its clauses.
                    table.ForeignKey(
                        name: "FK_ControlRuleClauses_ControlRules_ControlRuleId",
                        column: x => x.ControlRuleId,
                        principalTable: "ControlRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Index on the RoleId foreign key, so finding or cascading a role's claims need not
            // scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Unique but filtered to non-NULL values, because a SQL Server unique index otherwise
            // treats NULLs as equal and would allow only one role without a NormalizedName.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true,
                filter: "[NormalizedName] IS NOT NULL");

            // Serves lookups and cascades of claims by UserId.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            // The login key starts with LoginProvider, so finding a user's logins by UserId needs
            // this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            // The membership key starts with UserId, so lookups and cascades by role need this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // Not unique: the database lets two users share a normalized email.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique among non-NULL user names, with the same NULL filter as RoleNameIndex.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true,
                filter: "[NormalizedUserName] IS NOT NULL");

            // Serves loading a rule's clauses and the cascade delete from ControlRules.
            migrationBuilder.CreateIndex(
                name: "IX_ControlRuleClauses_ControlRuleId",
                table: "ControlRuleClauses",
                column: "ControlRuleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down starts with the tables that reference AspNetRoles or AspNetUsers, since
            // dropping a parent first would fail on its foreign keys.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            // References AspNetUsers, so it goes before that table.
            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            // References both AspNetRoles and AspNetUsers, so it must go before either.
            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            // No foreign keys in or out, so its place in the order does not matter.
            migrationBuilder.DropTable(
                name: "CompiledRules");

            // Child of ControlRules, so it is dropped before that table.
            migrationBuilder.DropTable(
                name: "ControlRuleClauses");

            migrationBuilder.DropTable(
                name: "TablePauses");

            // No foreign keys; the license rows are lost with the table.
            migrationBuilder.DropTable(
                name: "tblLisans");

            // No foreign keys; every recorded violation is lost with the table.
            migrationBuilder.DropTable(
                name: "Violations");

            // Dropped after AspNetRoleClaims and AspNetUserRoles, its two dependents.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            // Dropped after all four tables that reference it.
            migrationBuilder.DropTable(
                name: "AspNetUsers");

            // Dropped last, once ControlRuleClauses is gone.
            migrationBuilder.DropTable(
                name: "ControlRules");
        }
    }
}
