/*
 * Manages point-of-sale user accounts: listing, creating and editing, enabling and disabling, PIN
 * hashing, logins and manager approvals. Each public operation opens its own short-lived database
 * context from the factory, saves changes before writing the audit entry, and hands the UI copies
 * with the hash and salt blanked. A PIN must not verify against any other stored account, so a PIN
 * alone can identify who is logging in. There are two lockout counters: one per account, stored on
 * the user row, and one in memory for PIN-only attempts. The in-memory counter is shared by all
 * accounts, guarded by a lock, and lasts only as long as this service instance.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Scanning;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Użytkownicy kasy: konta, PIN-y (PBKDF2), blokada po błędach, odblokowanie przez kierownika.</summary>
[LogSource("Kasa")]
public sealed class PosUserService(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    PosAuditService audit,
    PosPinOptions pinOptions,
    TimeProvider time,
    ILogger<PosUserService> log)
{
    /// <summary>
    /// Inclusive bounds checked by ValidatePin, so a valid PIN is four, five or six digits long.
    /// </summary>
    public const int MinPinLength = 4;
    public const int MaxPinLength = 6;
    /// <summary>
    /// Applied to the trimmed name in SaveAsync.
    /// </summary>
    public const int MaxNameLength = 32;

    // Blokada logowania samym PIN-em — liczona osobno od blokad poszczególnych kont.
    private readonly object _pinOnlySync = new();
    /// <summary>
    /// Counts failed PIN-only attempts across all accounts since the last success or UnlockPinOnly.
    /// It is only read or written under _pinOnlySync and is not persisted.
    /// </summary>
    private int _pinOnlyFailures;
    /// <summary>
    /// UTC time until which PIN-only login is refused. After a lock expires it keeps its past value
    /// until a success or UnlockPinOnly clears it.
    /// </summary>
    private DateTime? _pinOnlyLockedUntil;

    /// <summary>Ile trwa blokada po <paramref name="failedAttempts"/> błędach — rośnie wraz z liczbą błędów.</summary>
    public static TimeSpan? LockDuration(int failedAttempts) => failedAttempts switch
    {
        >= 15 => TimeSpan.FromMinutes(15),
        >= 10 => failedAttempts % 5 == 0 ? TimeSpan.FromMinutes(5) : null,
        >= 5 => failedAttempts % 5 == 0 ? TimeSpan.FromMinutes(1) : null,
        _ => null,
    };

    /// <summary>
    /// Returns null when the PIN is acceptable and otherwise the error text. Null, empty, a length
    /// outside 4–6 or any character that is not an ASCII digit fails. For example, "12a4" fails,
    /// while "123456" passes.
    /// </summary>
    public static string? ValidatePin(string? pin)
        => string.IsNullOrEmpty(pin) || pin.Length is < MinPinLength or > MaxPinLength || !pin.All(char.IsAsciiDigit)
            ? $"PIN to {MinPinLength}–{MaxPinLength} cyfr." : null;

    /// <summary>Lista kont (bez PIN-ów) do panelu: najpierw kierownicy.</summary>
    public async Task<List<PosUser>> ListAsync(bool includeInactive, CancellationToken ct)
    {
        // The context is disposed when the method returns, so no entity stays tracked between
        // calls.
        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        IQueryable<PosUser> query = db.PosUsers.AsNoTracking();
        if (!includeInactive)
            query = query.Where(u => u.IsActive);

        // The query uses AsNoTracking, so blanking the hash and salt below changes only the
        // returned objects and never the database.
        List<PosUser> users = await query.ToListAsync(ct).ConfigureAwait(false);
        foreach (PosUser u in users)
        {
            u.PinHash = "";
            u.PinSalt = "";
        }
        // Sorting runs in memory, by descending Role enum value and then by name, case-insensitive
        // in the current culture.
        return users.OrderByDescending(u => u.Role).ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Czy jest choć jeden aktywny kierownik.</summary>
    public async Task<bool> HasManagerAsync(CancellationToken ct)
    {
        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.PosUsers.AnyAsync(u => u.IsActive && u.Role == PosRole.Manager, ct).ConfigureAwait(false);
    }

    /// <summary>Czy któryś aktywny kierownik ma PIN.</summary>
    public async Task<bool> HasManagerPinAsync(CancellationToken ct)
    {
        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A manager counts only if both the hash and the salt are non-empty.
        return await db.PosUsers.AnyAsync(u => u.IsActive && u.Role == PosRole.Manager && u.PinHash != "" && u.PinSalt != "", ct).ConfigureAwait(false);
    }

    /// <summary>Dodaje albo zmienia użytkownika. Zmienia tylko kierownik (albo ktokolwiek przy pierwszym koncie, które musi być kierownikiem).</summary>
    public async Task<PosResult<PosUser>> SaveAsync(PosUserInput input, PosUserInfo? actor, CancellationToken ct)
    {
        // A null name becomes empty and is rejected by the length check.
        string name = (input.Name ?? "").Trim();
        if (name.Length == 0)
            return PosResult<PosUser>.Fail("Podaj imię albo nazwę (będzie na paragonie).");
        if (name.Length > MaxNameLength)
            return PosResult<PosUser>.Fail($"Nazwa może mieć najwyżej {MaxNameLength} znaki.");

        bool isNew = input.Id is null;
        // A new account must have a PIN, because ValidatePin fails on null. On an edit, a null Pin
        // keeps the stored PIN unchanged.
        if (isNew || input.Pin is not null)
        {
            string? pinError = ValidatePin(input.Pin);
            if (pinError is not null)
                return PosResult<PosUser>.Fail(pinError);
        }

        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // All users are loaded as tracked entities, so the existing user is taken from this list
        // and its edits are saved by SaveChangesAsync.
        List<PosUser> all = await db.PosUsers.ToListAsync(ct).ConfigureAwait(false);

        bool hasManager = all.Count > 0; // przy pierwszym koncie nie ma jeszcze nikogo — dlatego pierwsze konto musi być kierownikiem
        // A call with no actor is allowed only while the table is empty. Once any user exists, the
        // actor must be a manager.
        if (actor is null ? hasManager : !actor.IsManager)
            return PosResult<PosUser>.Fail("Użytkowników zmienia tylko kierownik.");
        // With no actor this is the first account, and it must be a manager so that someone can
        // manage the rest.
        if (actor is null && input.Role != PosRole.Manager)
            return PosResult<PosUser>.Fail("Najpierw utwórz konto kierownika.");

        // A duplicate name counts only among active users and never against the account being
        // edited. For a new user, the missing Id is compared as 0.
        if (all.Any(u => u.Id != input.Id.GetValueOrDefault() && u.IsActive && string.Equals(u.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            return PosResult<PosUser>.Fail("Użytkownik o tej nazwie już jest.");

        // PIN uniqueness can only be checked by verifying the candidate against every user's
        // salted hash, disabled accounts included, so that enabling one later cannot collide.
        // The cost therefore grows with the number of users times the configured iterations.
        if (input.Pin is not null && all.Any(u => u.Id != input.Id.GetValueOrDefault()
                                                  && PosPinHasher.Verify(input.Pin, u.PinHash, u.PinSalt, u.PinIterations)))
            return PosResult<PosUser>.Fail("Ten PIN ma już inna osoba — wybierz inny.");

        PosUser user;
        if (input.Id is int existingId)
        {
            // Both the user list and the edited entity come from this one context, so the checks
            // and the save see the same data.
            user = all.FirstOrDefault(u => u.Id == existingId)
                   ?? throw new InvalidOperationException("Użytkownik nie istnieje.");
            // This blocks demoting or disabling the only active manager. A manager's edit goes
            // through only if another active manager exists.
            if (user.Role == PosRole.Manager && user.IsActive
                && (input.Role != PosRole.Manager || !input.IsActive)
                && !all.Any(u => u.Id != existingId && u.IsActive && u.Role == PosRole.Manager))
                return PosResult<PosUser>.Fail("To ostatni kierownik — najpierw dodaj innego kierownika.");
        }
        else
        {
            // The row is added only after all validation has passed, so a failed check never
            // inserts anything.
            user = new PosUser { CreatedAt = time.GetUtcNow().UtcDateTime };
            db.PosUsers.Add(user);
        }

        user.Name = name;
        user.Role = input.Role;
        user.IsActive = input.IsActive;
        if (input.Pin is not null)
        {
            SetPin(user, input.Pin);
            // Setting a new PIN clears the per-account lockout. It does not touch the PIN-only
            // counter.
            user.FailedAttempts = 0; // nowy PIN = czysta karta
            user.LockedUntil = null;
        }

        // The audit entry is written only after the save succeeds, and it notes a new PIN only on
        // edits.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await audit.LogAsync(isNew ? "Nowy użytkownik" : "Zmiana użytkownika", actor,
            $"{user.Name} ({RoleText(user.Role)}{(user.IsActive ? "" : ", wyłączony")}){(input.Pin is not null && !isNew ? ", nowy PIN" : "")}", ct: ct).ConfigureAwait(false);
        // The returned copy leaves out the hash and salt, so the caller never sees them.
        return PosResult<PosUser>.Success(Sanitized(user));
    }

    /// <summary>Włącza/wyłącza konto (kierownik; zawsze jest choć jeden kierownik aktywny).</summary>
    public async Task<string?> SetActiveAsync(int userId, bool active, PosUserInfo? actor, CancellationToken ct)
    {
        // Name and role are read untracked only to build the input. SaveAsync loads its own
        // tracked copy.
        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        PosUser? user = await db.PosUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct).ConfigureAwait(false);
        if (user is null)
            return "Użytkownik nie istnieje.";
        // Going through SaveAsync applies the same permission, duplicate-name and last-manager
        // checks. Pin is null, so the stored PIN stays.
        PosResult<PosUser> result = await SaveAsync(new PosUserInput
        {
            Id = userId, Name = user.Name, Role = user.Role, IsActive = active,
        }, actor, ct).ConfigureAwait(false);
        return result.Error;
    }

    /// <summary>Ustawia PIN kierownika na nowo po wpisaniu klucza licencyjnego programu.
    /// Potwierdzeniem jest sam klucz, nie poprzedni PIN.</summary>
    public async Task<PosResult<PosUser>> ResetManagerPinAsync(string? enteredKey, string? programKey, int managerId, string? newPin, CancellationToken ct)
    {
        // The license key is checked before the PIN, and there is no actor. Possession of the key
        // stands in for manager rights.
        if (!IsProgramLicenseKey(enteredKey, programKey))
            return PosResult<PosUser>.Fail("To nie jest klucz licencyjny tego programu.");
        string? pinError = ValidatePin(newPin);
        if (pinError is not null)
            return PosResult<PosUser>.Fail(pinError);

        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        List<PosUser> all = await db.PosUsers.ToListAsync(ct).ConfigureAwait(false);
        // Only an active manager can be reset. An id that is inactive or belongs to a cashier gets
        // the same failure.
        PosUser? user = all.FirstOrDefault(u => u.Id == managerId && u.IsActive && u.Role == PosRole.Manager);
        if (user is null)
            return PosResult<PosUser>.Fail("Nie ma takiego kierownika.");
        // PIN jest unikalny na cały system (logowanie samym PIN-em sprawdza wszystkich, żeby wiedzieć kto
        // wchodzi) — więc nie wolno ustawić PIN-u, który ma już ktoś inny.
        if (all.Any(u => u.Id != managerId
                         && PosPinHasher.Verify(newPin, u.PinHash, u.PinSalt, u.PinIterations)))
            return PosResult<PosUser>.Fail("Ten PIN ma już inna osoba — wybierz inny.");

        // newPin is non-null here because ValidatePin rejected null above.
        SetPin(user, newPin!);
        user.FailedAttempts = 0;
        user.LockedUntil = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await audit.LogAsync("Zmiana PIN-u", null, $"{user.Name} (kierownik) — nowy PIN po podaniu klucza licencyjnego", null, ct).ConfigureAwait(false);
        // A warning is logged as well as the audit entry, since this path bypasses the PIN check.
        log.LogWarning("Kasa|PIN kierownika {Name} ustawiony na nowo po podaniu klucza licencyjnego", user.Name);
        return PosResult<PosUser>.Success(Sanitized(user));
    }

    /// <summary>Czy <paramref name="enteredKey"/> zawiera ten sam klucz co <paramref name="programKey"/>
    /// (bez względu na wielkość liter).</summary>
    public static bool IsProgramLicenseKey(string? enteredKey, string? programKey)
        => LicenseKeyParser.TryExtract(enteredKey, out string? entered)
           && LicenseKeyParser.TryExtract(programKey, out string? program)
           && string.Equals(entered, program, StringComparison.OrdinalIgnoreCase);

    /// <summary>Kierownik odblokowuje konto zablokowane po błędnych PIN-ach.</summary>
    public async Task<string?> UnlockAsync(int userId, PosUserInfo actor, CancellationToken ct)
    {
        // This clears only the per-account counters. The in-memory PIN-only lock is released
        // separately by UnlockPinOnly.
        if (!actor.IsManager)
            return "Odblokować może tylko kierownik.";
        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        PosUser? user = await db.PosUsers.FirstOrDefaultAsync(u => u.Id == userId, ct).ConfigureAwait(false);
        if (user is null)
            return "Użytkownik nie istnieje.";
        user.FailedAttempts = 0;
        user.LockedUntil = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await audit.LogAsync("Odblokowanie", actor, user.Name, null, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>Zdejmuje blokadę logowania samym PIN-em (<see cref="LoginByPinAsync"/>).</summary>
    public void UnlockPinOnly()
    {
        // The method makes no permission check of its own.
        lock (_pinOnlySync)
        {
            _pinOnlyFailures = 0;
            _pinOnlyLockedUntil = null;
        }
    }

    /// <summary>Logowanie na konkretne konto (strona wyboru usera).</summary>
    public async Task<PosLoginResult> LoginAsync(int userId, string? pin, CancellationToken ct)
    {
        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The user is loaded tracked, so VerifyUserAsync can save the counters and login time. An
        // unknown id returns status NoUsers.
        PosUser? user = await db.PosUsers.FirstOrDefaultAsync(u => u.Id == userId, ct).ConfigureAwait(false);
        if (user is null)
            return new PosLoginResult(PosLoginStatus.NoUsers, null, "Nie ma takiego użytkownika.");

        PosLoginResult result = await VerifyUserAsync(db, user, pin, ct).ConfigureAwait(false);
        if (result.Ok)
            await audit.LogAsync("Logowanie", result.User, ct: ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>Logowanie tylko PIN-em — PIN jest unikalny w bazie, więc od razu wiemy kto to.
    /// Przy błędzie nie pokazujemy, do którego użytkownika PIN mógłby pasować.</summary>
    public Task<PosLoginResult> LoginByPinAsync(string? pin, CancellationToken ct)
        => MatchPinAsync(pin, isLogin: true, ct);

    /// <summary>
    /// Shared by PIN-only login and manager approval. isLogin only controls whether a login audit
    /// entry is written.
    /// </summary>
    private async Task<PosLoginResult> MatchPinAsync(string? pin, bool isLogin, CancellationToken ct)
    {
        DateTime now = time.GetUtcNow().UtcDateTime;

        // Blokada logowania samym PIN-em jest wspólna dla wszystkich kont — PIN nie mówi, kogo dotyczy.
        lock (_pinOnlySync)
        {
            // An active lock returns before any database access or hashing, so attempts during the
            // lock do not count.
            if (_pinOnlyLockedUntil is DateTime until && until > now)
                return new PosLoginResult(PosLoginStatus.Locked, null, LockedMessage(until, now), until);
        }

        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Only active users are candidates, so the PIN of a disabled account is treated as a wrong
        // PIN.
        List<PosUser> users = await db.PosUsers.Where(u => u.IsActive).ToListAsync(ct).ConfigureAwait(false);
        if (users.Count == 0)
            return new PosLoginResult(PosLoginStatus.NoUsers, null, "Nie ma jeszcze żadnego użytkownika kasy.");

        // A badly formatted PIN skips hashing but still counts as a failure. Otherwise the first
        // active user whose hash verifies is taken, and each check costs one PBKDF2 run.
        PosUser? user = ValidatePin(pin) is null
            ? users.FirstOrDefault(u => PosPinHasher.Verify(pin!, u.PinHash, u.PinSalt, u.PinIterations))
            : null;
        if (user is null)
        {
            DateTime? locked;
            int failed;
            lock (_pinOnlySync)
            {
                // LockDuration on the shared count gives no lock for failures 1–4, 1 minute at the
                // 5th, nothing for 6–9, and 5 minutes at the 10th. Failures 11–14 add no lock, and
                // every failure from the 15th on locks for 15 minutes.
                failed = ++_pinOnlyFailures;
                TimeSpan? duration = LockDuration(failed);
                locked = duration is { } d ? _pinOnlyLockedUntil = now + d : null;
            }
            await audit.LogAsync(locked is null ? "Błędny PIN" : "Blokada PIN", null, $"Logowanie samym PIN-em, błąd nr {failed}", ct: ct).ConfigureAwait(false);
            // The wrong-PIN reply never names an account.
            return locked is { } lu
                ? new PosLoginResult(PosLoginStatus.Locked, null, LockedMessage(lu, now), lu)
                // nie mówimy, kto jest w systemie
                : new PosLoginResult(PosLoginStatus.WrongPin, null, "Błędny PIN.");
        }

        // The per-account rules still apply. A correct PIN for a locked account returns Locked
        // without touching the PIN-only counter, and the hash is verified a second time there.
        PosLoginResult result = await VerifyUserAsync(db, user, pin, ct).ConfigureAwait(false);
        if (result.Ok)
        {
            lock (_pinOnlySync)
            {
                // Only a fully successful verification resets the shared counter.
                _pinOnlyFailures = 0;
                _pinOnlyLockedUntil = null;
            }
            if (isLogin)
                await audit.LogAsync("Logowanie", result.User, "PIN-em", ct: ct).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>Zgoda na operację wymagającą kierownika: kierownik podaje swój PIN.
    /// Zwraca zgodę + kto ją dał.</summary>
    public async Task<(PosApproval? Approval, PosLoginResult Login)> ApproveAsync(
        string? pin, PosPermission permission, PosUserInfo? requestedBy, string? details, CancellationToken ct)
    {
        // Approvals share the PIN-only lockout and the per-account lockouts with logins. A
        // cashier's correct PIN still resets the shared counter before the role check below.
        PosLoginResult login = await MatchPinAsync(pin, isLogin: false, ct).ConfigureAwait(false);
        if (!login.Ok)
            return (null, login);
        // A valid PIN that belongs to a non-manager is reported as WrongPin, and the successful
        // login is discarded.
        if (login.User is not { IsManager: true } manager)
            return (null, new PosLoginResult(PosLoginStatus.WrongPin, null, "To nie jest PIN kierownika."));

        PosApproval approval = new(manager, permission, time.GetUtcNow().UtcDateTime);
        // When requestedBy is null, the audit text names "kasy" as the requester.
        await audit.LogAsync("Zgoda kierownika", manager,
            $"{permission} dla {requestedBy?.Name ?? "kasy"}{(string.IsNullOrWhiteSpace(details) ? "" : ": " + details)}",
            ct: ct).ConfigureAwait(false);
        return (approval, login);
    }

    public async Task LogoutAsync(PosUserInfo? user, CancellationToken ct)
        => await audit.LogAsync("Wylogowanie", user, ct: ct).ConfigureAwait(false);

    /// <summary>Czy <paramref name="user"/> może zrobić <paramref name="permission"/> (sama informacja do
    /// okienek; jeśli nie — można poprosić kierownika o zgodę, <see cref="ApproveAsync"/>).</summary>
    public static PosAccess Can(PosUserInfo? user, PosPermission permission, PosSettings? settings = null)
        => PosPermissions.Check(user, permission, settings);

    // ── Wewnętrzne ──────────────────────────────────────────────────────────

    private async Task<PosLoginResult> VerifyUserAsync(ApplicationDbContext db, PosUser user, string? pin, CancellationToken ct)
    {
        // The checks run in a fixed order: disabled, then locked, then PIN. A disabled or locked
        // account changes no counters and saves nothing.
        DateTime now = time.GetUtcNow().UtcDateTime;

        if (!user.IsActive)
            return new PosLoginResult(PosLoginStatus.Disabled, null, "To konto jest wyłączone — poproś kierownika.");

        if (user.LockedUntil is { } until && until > now)
            return new PosLoginResult(PosLoginStatus.Locked, null, LockedMessage(until, now), until);

        // A badly formatted PIN is rejected without hashing and counts as a failure below.
        if (ValidatePin(pin) is null && PosPinHasher.Verify(pin!, user.PinHash, user.PinSalt, user.PinIterations))
        {
            user.FailedAttempts = 0;
            user.LockedUntil = null;
            user.LastLoginAt = now;
            // A hash with fewer iterations than configured, or with a different algorithm tag, is
            // rehashed with the PIN just proven correct. The new hash goes out in the same save.
            if (user.PinIterations < pinOptions.Iterations || user.PinAlgo != "PBKDF2-SHA256")
                SetPin(user, pin!); // przeliczenie starego hasza PIN-u przy okazji logowania
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return new PosLoginResult(PosLoginStatus.Ok, PosUserInfo.From(user), "Witaj, " + user.Name + "!");
        }

        // Example: the 5th failure gives LockDuration of 1 minute, so LockedUntil becomes now plus
        // 1 minute.
        user.FailedAttempts++;
        if (LockDuration(user.FailedAttempts) is { } lockFor)
            user.LockedUntil = now + lockFor;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        PosUserInfo info = PosUserInfo.From(user);
        // An expired LockedUntil from an earlier lock can still be stored. The check against now
        // reports only a lock set by this failure.
        if (user.LockedUntil is { } lockedUntil && lockedUntil > now)
        {
            log.LogWarning("Kasa|Blokada PIN-u {User} ({UserId}) po {Failures} błędach do {Until}", user.Name, user.Id, user.FailedAttempts, lockedUntil);
            // The audit entry shows the lock end as UTC time of day only.
            await audit.LogAsync("Blokada PIN", info, $"Po {user.FailedAttempts} błędnych PIN-ach, do {lockedUntil:HH:mm:ss} UTC", ct: ct).ConfigureAwait(false);
            return new PosLoginResult(PosLoginStatus.Locked, null, LockedMessage(lockedUntil, now), lockedUntil);
        }

        await audit.LogAsync("Błędny PIN", info, $"Błąd nr {user.FailedAttempts}", ct: ct).ConfigureAwait(false);
        return new PosLoginResult(PosLoginStatus.WrongPin, null, "Błędny PIN.");
    }

    /// <summary>
    /// Iterations and the algorithm tag are stored per user, so older hashes still verify and can
    /// be upgraded at login.
    /// </summary>
    private void SetPin(PosUser user, string pin)
    {
        (string hash, string salt) = PosPinHasher.Hash(pin, pinOptions.Iterations);
        user.PinHash = hash;
        user.PinSalt = salt;
        user.PinIterations = pinOptions.Iterations;
        user.PinAlgo = "PBKDF2-SHA256";
    }

    private static string LockedMessage(DateTime until, DateTime now)
    {
        TimeSpan left = until - now;
        // Rounds up to whole minutes and never shows less than 1. For example, 30 seconds left
        // shows 1 min, and 61 seconds shows 2 min.
        int minutes = Math.Max(1, (int)Math.Ceiling(left.TotalMinutes));
        return $"Za dużo błędnych PIN-ów. Spróbuj za {minutes} min albo poproś kierownika o odblokowanie.";
    }

    /// <summary>
    /// Any role other than Manager is shown as "kasjer".
    /// </summary>
    public static string RoleText(PosRole role) => role == PosRole.Manager ? "kierownik" : "kasjer";

    /// <summary>Zwraca użytkownika BEZ hasza PIN-u (do pokazywania w UI).</summary>
    private static PosUser Sanitized(PosUser u) => new()
    {
        Id = u.Id, Name = u.Name, Role = u.Role, IsActive = u.IsActive, CreatedAt = u.CreatedAt, LastLoginAt = u.LastLoginAt,
        FailedAttempts = u.FailedAttempts, LockedUntil = u.LockedUntil, PinIterations = u.PinIterations, PinAlgo = u.PinAlgo,
    };
}
