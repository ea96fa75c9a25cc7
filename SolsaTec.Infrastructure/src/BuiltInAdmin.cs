/*
 * Names the built-in admin user and the colon-separated key for its initial password hash.
 */
namespace SolsaTec.Infrastructure;

public static class BuiltInAdmin
{
    public const string UserName = "admin";
    public const string PasswordHashKey = "Identity:InitialAdmin:PasswordHash";
}
