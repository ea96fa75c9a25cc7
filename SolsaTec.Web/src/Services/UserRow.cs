/*
 * Carries one user's account fields as an immutable record compared by value.
 */
using System.Security.Claims;

namespace SolsaTec.Web.Services;

public sealed record UserRow(
    Guid Id,
    string UserName,
    string DisplayName,
    string Email,
    string Level,
    bool IsActive,
    DateTime? LastLoginAt
);
