/*
 * Signs staff in against stored password hashes, counts failed attempts per user and locks the
 * account for LockoutDuration once MaxFailedAttempts is reached. Each public method opens its own
 * short-lived database context from the factory. It changes the user row and records an audit
 * entry through that context before a single SaveChangesAsync. A successful sign-in builds a
 * SignedInUser snapshot and places it in the shared session. Sign-out, password change and
 * language change then read the current user from that session.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Domain.Security;

namespace IxneMex.Application.Security;

/// <summary>
/// تسجيل الدخول / الخروج / تغيير كلمة المرور.
/// </summary>
public sealed class AuthService
{
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    private readonly IClock _clock;

    public AuthService(
        IAppDbContextFactory factory,
        ISessionContext session,
        AuditService audit,
        IClock clock)
    {
        _factory = factory;
        _session = session;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Counted per user in FailedLogins; the failed attempt that reaches this count locks the
    /// account instead of only failing.
    /// </summary>
    public const int MaxFailedAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// hash وهمي نتحقّق منه حين يكون اسم المستخدم غير موجود، حتى لا يُميَّز «لا يوجد هذا المستخدم»
    /// من «كلمة المرور خاطئة» بزمن الاستجابة.
    /// </summary>
    internal static readonly string DummyHash = PasswordHasher.Hash(Guid.NewGuid().ToString("N"));

    public async Task<Result<SignedInUser>> SignInAsync(string userName, string password)
    {
        // A null name is treated as empty, and the trimmed value is used both for the lookup and
        // for the audit entry.
        var name = (userName ?? "").Trim();
        if (name.Length == 0 || string.IsNullOrEmpty(password))
        {
            return Result<SignedInUser>.Fail("err.login.invalid");
        }

        // Role and its permissions are loaded here because ToSignedIn reads them after a
        // successful check.
        await using var db = _factory.Create();
        var user = await db.Users
            .Include(u => u.Role).ThenInclude(r => r.Permissions)
            .FirstOrDefaultAsync(u => u.UserName == name);

        var now = _clock.UtcNow;

        if (user is null)
        {
            PasswordHasher.Verify(password, DummyHash); // يستهلك وقتًا مساويًا لتحقّق حقيقي
            _audit.Add(db, "login.failed", "User", null, "unknown-user", userName: name);
            await db.SaveChangesAsync();
            return Result<SignedInUser>.Fail("err.login.invalid");
        }

        // Checked before the password, so attempts during a lock neither verify the password nor
        // raise the counter.
        if (user.LockedUntilUtc is { } until && until > now)
        {
            return Result<SignedInUser>.Fail("err.login.locked");
        }

        var ok = PasswordHasher.Verify(password, user.PasswordHash);
        // A disabled account is reported only when the password is right; a wrong password on it
        // is counted like any other failure.
        if (!user.IsActive && ok)
        {
            _audit.Add(db, "login.failed", "User", user.Id.ToString(), "disabled", userId: user.Id, userName: user.UserName);
            await db.SaveChangesAsync();
            return Result<SignedInUser>.Fail("err.login.disabled");
        }

        if (!ok)
        {
            // Example: four earlier failures plus this one give 5, so the counter is reset to 0
            // and the lock runs five minutes from now; once it ends the user has five fresh
            // attempts.
            user.FailedLogins++;
            if (user.FailedLogins >= MaxFailedAttempts)
            {
                user.FailedLogins = 0;
                user.LockedUntilUtc = now.Add(LockoutDuration);
                _audit.Add(db, "login.locked", "User", user.Id.ToString(), userId: user.Id, userName: user.UserName);
                await db.SaveChangesAsync();
                return Result<SignedInUser>.Fail("err.login.locked");
            }
            _audit.Add(db, "login.failed", "User", user.Id.ToString(), "wrong-password", userId: user.Id, userName: user.UserName);
            await db.SaveChangesAsync();
            return Result<SignedInUser>.Fail("err.login.invalid");
        }

        // Success clears any leftover failures and an expired lock.
        user.FailedLogins = 0;
        user.LockedUntilUtc = null;
        user.LastLoginUtc = now;

        var signedIn = ToSignedIn(user);
        _session.SignIn(signedIn);

        _audit.Add(db, "login.ok", "User", user.Id.ToString());
        await db.SaveChangesAsync();

        return Result<SignedInUser>.Success(signedIn);
    }

    public async Task SignOutAsync()
    {
        if (_session.User is null) return;
        // The audit entry is written while the session still holds the user, since it needs the
        // user's id.
        await _audit.WriteAsync("logout", "User", _session.User.Id.ToString());
        _session.SignOut();
    }

    /// <summary>تغيير كلمة مرور الحساب نفسه — لا يحتاج صلاحية.</summary>
    public async Task<Result> ChangeOwnPasswordAsync(string current, string next, string confirm)
    {
        if (_session.User is null) return Result.Fail("err.permission");
        // Mismatch and strength are checked before the database is opened, so a rejected new
        // password costs no query.
        if (next != confirm) return Result.Fail("err.password.mismatch");
        if (!PasswordHasher.IsStrongEnough(next)) return Result.Fail("err.password.weak");

        await using var db = _factory.Create();
        // FirstAsync throws if the signed-in user's row no longer exists.
        var user = await db.Users.FirstAsync(u => u.Id == _session.User.Id);
        if (!PasswordHasher.Verify(current, user.PasswordHash))
            return Result.Fail("err.password.current");

        user.PasswordHash = PasswordHasher.Hash(next);
        _audit.Add(db, "user.password.changed", "User", user.Id.ToString());
        await db.SaveChangesAsync();
        return Result.Success;
    }

    /// <summary>يحفظ لغة واجهة المستخدم على حسابه و يطبّقها في الجلسة فور اختيارها.</summary>
    public async Task SetMyLanguageAsync(string language)
    {
        if (_session.User is null) return;
        // Any value other than these two codes is ignored without an error.
        if (language is not ("ar" or "en")) return;

        await using var db = _factory.Create();
        var user = await db.Users.FirstAsync(u => u.Id == _session.User.Id);
        user.PreferredLanguage = language;
        await db.SaveChangesAsync();

        // The session copy is replaced only after the save succeeds; the record copy keeps every
        // other field.
        _session.SignIn(_session.User with { PreferredLanguage = language });
    }

    /// <summary>
    /// Requires Role and Role.Permissions to be loaded; duplicate permissions collapse into one
    /// entry in the set.
    /// </summary>
    internal static SignedInUser ToSignedIn(User u) => new(
        u.Id,
        u.UserName,
        u.FullName,
        u.Role.Code,
        u.Role.NameAr,
        u.Role.NameEn,
        u.Role.Permissions.Select(p => p.Permission).ToHashSet(),
        u.PreferredLanguage);
}
