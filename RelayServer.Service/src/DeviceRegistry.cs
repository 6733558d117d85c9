using Shared;

namespace RelayServer.Service;

/// <summary>
/// A registered device: one key, one identity, and its memberships in the device groups.
/// </summary>
public sealed class DeviceRecord
{
    public string Id { get; set; } = string.Empty;
    public string KeyFingerprint { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>Thumbprint of the legacy certificate; null for devices that did not
    /// migrate from a legacy ID.</summary>
    public string? LegacyThumbprint { get; set; }
    public DateTimeOffset FirstSeen { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public List<Membership> Memberships { get; set; } = new();

    public DeviceRecord Clone()
    {
        var copy = (DeviceRecord)MemberwiseClone();
        copy.Memberships = Memberships.Select(m => m.Clone()).ToList();
        return copy;
    }
}

/// <summary>Membership of a <b>device group</b> inside a registered device.</summary>
public sealed class Membership
{
    public string GroupId { get; set; } = string.Empty;
    public bool Blocked { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    /// <summary>Password verifier: hash, salt and iteration count.</summary>
    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    public int PasswordIterations { get; set; }
    /// <summary>DPAPI-protected clear copy of the unattended password.</summary>
    public string? ProtectedPassword { get; set; }

    public Membership Clone() => (Membership)MemberwiseClone();
}

/// <summary>Outcome of a registration attempt. <c>Reason</c> is the localized text,
/// <c>ReasonKey</c> the language-independent key of a rejection.</summary>
public sealed record RegistrationResult(
    bool Ok,
    string? DeviceId,
    string? Reason,
    string? Note = null,
    string? ReasonKey = null)
{
    public static RegistrationResult Rejected(string key) =>
        new(false, null, L.T(key), null, ReasonKey: key);
}

/// <summary>
/// Thread-safe, file-backed store of registered device records.
/// </summary>
public sealed class DeviceRegistry
{
    private readonly JsonFileStore<List<DeviceRecord>> _store;
    private readonly bool _machineProtection;
    private readonly Func<IEnumerable<string>> _reservedIds;
    private readonly Func<string> _newId;

    /// <summary><paramref name="reservedIds"/> the IDs a new device may not take.</summary>
    public DeviceRegistry(
        string dataDirectory,
        bool machineProtection,
        Func<IEnumerable<string>> reservedIds,
        Func<string>? newId = null)
    {
        // Creates the data directory before the store is built on a file inside it.
        Directory.CreateDirectory(dataDirectory);
        _store = new JsonFileStore<List<DeviceRecord>>(Path.Combine(dataDirectory, "devices.json"));
        _machineProtection = machineProtection;
        _reservedIds = reservedIds;
        _newId = newId ?? Certificates.NewPeerId;
    }

    /// <summary>True while the record file is faulted.</summary>
    public bool Faulted => _store.Faulted;

    /// <summary>
    /// Registers a device in a group: one record per key, one membership per group.
    /// </summary>
    public RegistrationResult Register(
        string groupId,
        PasswordMode mode,
        string keyFingerprint,
        string name,
        string? legacyId,
        string? legacyThumbprint)
    {
        // One timestamp is taken, so the new record and the membership get the same time.
        var now = DateTimeOffset.Now;
        return _store.Write(devices =>
        {
            // Records are keyed by key fingerprint. A known key reuses its record and ID, and any
            // legacyId passed is then ignored.
            var record = devices.FirstOrDefault(d => SameId(d.KeyFingerprint, keyFingerprint));
            if (record is null)
            {
                // A new identity takes a random unused ID. A migrating legacy device keeps
                // its own ID, unless another device already holds it.
                string id;
                if (!string.IsNullOrWhiteSpace(legacyId))
                {
                    // Another record already holds the legacy ID, so no record or membership is
                    // created.
                    if (devices.Any(d => SameId(d.Id, legacyId)))
                    {
                        return RegistrationResult.Rejected("reason.idTaken");
                    }

                    id = legacyId;
                }
                else
                {
                    // The reserved IDs are read once. Candidates are drawn until one matches
                    // neither a record nor a reserved ID.
                    var reserved = _reservedIds().ToList();
                    do
                    {
                        id = _newId();
                    }
                    while (devices.Any(d => SameId(d.Id, id))
                        || reserved.Any(r => SameId(r, id)));
                }

                record = new DeviceRecord
                {
                    Id = id,
                    KeyFingerprint = keyFingerprint,
                    LegacyThumbprint = string.IsNullOrWhiteSpace(legacyId) ? null : legacyThumbprint,
                    FirstSeen = now,
                };
                devices.Add(record);
            }

            var membership = record.Memberships.FirstOrDefault(m => SameId(m.GroupId, groupId));
            // A blocked device is refused before its name or last-seen times are updated.
            if (membership is not null && membership.Blocked)
            {
                return RegistrationResult.Rejected("reason.blocked");
            }

            // A password is made only for a new membership. Re-registering never rotates an
            // existing password.
            if (membership is null)
            {
                membership = new Membership { GroupId = groupId };
                record.Memberships.Add(membership);

                // Groups with a password mode get a password at registration.
                if (mode != PasswordMode.None)
                {
                    Generate(membership);
                }
            }

            // The name is overwritten on every successful registration and applies to all of the
            // device's groups.
            record.Name = name;
            record.LastSeen = now;
            membership.LastSeen = now;
            return new RegistrationResult(true, record.Id, null);
        });
    }

    /// <summary>A device's membership of the group, if any.</summary>
    public Membership? Find(string groupId, string deviceId) =>
        _store.Read(devices => devices
            .FirstOrDefault(d => SameId(d.Id, deviceId))?
            .Memberships.FirstOrDefault(m => SameId(m.GroupId, groupId))?.Clone());

    /// <summary>The record bound to a key.</summary>
    public DeviceRecord? FindByKey(string keyFingerprint) =>
        _store.Read(devices => devices.FirstOrDefault(d => SameId(d.KeyFingerprint, keyFingerprint))?.Clone());

    /// <summary>The record with the given device ID.</summary>
    public DeviceRecord? FindDevice(string deviceId) =>
        _store.Read(devices => devices.FirstOrDefault(d => SameId(d.Id, deviceId))?.Clone());

    /// <summary>Members of a group, with the stable record data.</summary>
    public IReadOnlyList<(DeviceRecord Device, Membership Member)> Members(string groupId) =>
        _store.Read(devices =>
        {
            var result = new List<(DeviceRecord, Membership)>();
            foreach (var device in devices)
            {
                var membership = device.Memberships.FirstOrDefault(m => SameId(m.GroupId, groupId));
                if (membership is not null)
                {
                    // Both parts are cloned, so callers cannot change stored records.
                    result.Add((device.Clone(), membership.Clone()));
                }
            }

            // The cast gives the lambda the list type the method returns.
            return (IReadOnlyList<(DeviceRecord, Membership)>)result;
        });

    public void SetBlocked(string groupId, string deviceId, bool blocked) =>
        Mutate(groupId, deviceId, m => { m.Blocked = blocked; return true; });

    /// <summary>The clear unattended password of a membership, if any.</summary>
    public string? GetPassword(string groupId, string deviceId) =>
        _store.Read(devices => Unprotect(devices
            .FirstOrDefault(d => SameId(d.Id, deviceId))?
            .Memberships.FirstOrDefault(m => SameId(m.GroupId, groupId))?.ProtectedPassword));

    /// <summary>Sets a membership's password; an empty password clears it.</summary>
    public bool SetPassword(string groupId, string deviceId, string password) =>
        Mutate(
            groupId,
            deviceId,
            m =>
            {
                // A null or empty password clears the hash, salt, iteration count and protected
                // copy together.
                if (string.IsNullOrEmpty(password))
                {
                    Clear(m);
                }
                else
                {
                    Apply(m, password);
                }

                return true;
            });

    public string? RotatePassword(string groupId, string deviceId)
    {
        // Stays null when the device or membership is missing, because the change then never runs.
        string? fresh = null;
        Mutate(groupId, deviceId, m =>
        {
            fresh = Generate(m);
            return true;
        });

        return fresh;
    }

    /// <summary>Converts every membership of a group when its mode changes.</summary>
    public void ApplyModeChange(string groupId, PasswordMode oldMode, PasswordMode newMode)
    {
        if (oldMode == newMode)
        {
            return;
        }

        // Existing passwords keep working when switching from auto to own.
        if (newMode == PasswordMode.Own && oldMode == PasswordMode.Auto)
        {
            return;
        }

        // Any other change either clears every member's password (to None) or replaces it with a
        // new generated one (to Auto, or from None to Own). Either way, old passwords stop
        // working.
        _store.Write(devices =>
        {
            foreach (var member in devices.SelectMany(d => d.Memberships).Where(m => SameId(m.GroupId, groupId)))
            {
                if (newMode == PasswordMode.None)
                {
                    Clear(member);
                }
                else
                {
                    Generate(member);
                }
            }

            return true;
        });
    }

    /// <summary>Removes the memberships of a deleted group; the records themselves stay.</summary>
    public int RemoveGroup(string groupId) =>
        _store.Write(devices =>
        {
            var removed = 0;
            foreach (var device in devices)
            {
                // RemoveAll returns the count per device; the sum is the total number of
                // memberships removed.
                removed += device.Memberships.RemoveAll(m => SameId(m.GroupId, groupId));
            }

            return removed;
        });

    public void Touch(string groupId, string deviceId) =>
        Mutate(groupId, deviceId, m => { m.LastSeen = DateTimeOffset.Now; return true; });

    private bool Mutate(string groupId, string deviceId, Func<Membership, bool> change) =>
        _store.Write(devices =>
        {
            var membership = devices.FirstOrDefault(d => SameId(d.Id, deviceId))?
                .Memberships.FirstOrDefault(m => SameId(m.GroupId, groupId));
            // Returns false when the device or membership is missing; the change runs only on a
            // found membership.
            return membership is not null && change(membership);
        });

    /// <summary>
    /// Ordinal and case-insensitive; two nulls compare equal.
    /// </summary>
    private static bool SameId(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private string Generate(Membership m)
    {
        // Only the verifier and the protected copy are stored. The clear password exists only in
        // the return value.
        var password = DevicePassword.GenerateDictatable(8);
        Apply(m, password);
        return password;
    }

    private void Apply(Membership m, string password)
    {
        (m.PasswordHash, m.PasswordSalt, m.PasswordIterations) = DevicePassword.Create(password);
        var bytes = System.Text.Encoding.UTF8.GetBytes(password);
        m.ProtectedPassword = Convert.ToBase64String(
            _machineProtection ? Dpapi.ProtectMachine(bytes, "ZENMEVEL machine") : Dpapi.Protect(bytes, "ZENMEVEL"));
    }

    private static void Clear(Membership m)
    {
        m.PasswordHash = null;
        m.PasswordSalt = null;
        m.PasswordIterations = 0;
        m.ProtectedPassword = null;
    }

    private static string? Unprotect(string? protectedPassword)
    {
        // A membership without a stored copy yields null.
        if (string.IsNullOrEmpty(protectedPassword))
        {
            return null;
        }

        // A value that is not valid Base64 or cannot be unprotected yields null instead of an
        // exception.
        try
        {
            return System.Text.Encoding.UTF8.GetString(
                Dpapi.UnprotectAny(Convert.FromBase64String(protectedPassword)));
        }
        catch
        {
            return null;
        }
    }
}
