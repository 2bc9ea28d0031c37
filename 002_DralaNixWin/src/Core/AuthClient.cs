/*
 * Immutable records carrying a login's token, account details and permissions, a started session's
 * id, key and points, and a Beat's point totals and stop flag.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Media.Imaging;

namespace DralaNix.Win.Core;

public sealed record LoginResult(string Token, string Username, string Role, double Points, int Level,
    string PromoCode, bool CanCreateSubAgents, bool CanManageCustomers);

public sealed record SessionStart(string SessionId, string Key, double Points);
public sealed record Beat(double Points, double UsedPoints, bool Stop);
