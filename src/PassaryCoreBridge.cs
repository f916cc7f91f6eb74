/*
 * Bridges the app to a native vault core: each public method builds an anonymous payload, sends it
 * through Call as a JSON envelope to the native library, and maps the JSON result into records
 * wrapped in CoreEnvelope. Unlocking or creating a vault returns a native session handle, which
 * RegisterSession stores under a fresh numeric id. Later calls pass that id, and WithSession looks
 * up the SessionState before running. Mutations clear the cached security analysis. Saves follow a
 * prepare-then-confirm order using a pending save token and revision. Locking removes the session
 * and zeroes its keyfile copy. Exceptions become failure envelopes.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Formats.Asn1;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WelleZo;

static class PassaryCoreBridge
{
    /// <summary>
    /// Both the DllImport attributes and ResolveNativeLibrary compare against this name, so they
    /// must stay identical.
    /// </summary>
    const string NativeLibraryName = "passary_platform";
    /// <summary>
    /// Sent in every request envelope. Version and Call both reject a native side that reports any
    /// other value.
    /// </summary>
    const uint ProtocolVersion = 1;
    /// <summary>
    /// Keyfile size limit of 10,485,760 bytes. A keyfile of exactly this size is accepted; one byte
    /// more is rejected by ValidateKeyfile.
    /// </summary>
    const int MaximumKeyfileBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Guards Sessions and nextSessionId. It is held only for lookups, inserts and removals, never
    /// while a native call runs.
    /// </summary>
    static readonly object SessionGate = new();
    /// <summary>
    /// Maps the numeric session id given to callers to the state that holds the native session
    /// handle. A plain Dictionary is used, so every access goes through SessionGate.
    /// </summary>
    static readonly Dictionary<ulong, SessionState> Sessions = new();
    /// <summary>
    /// Starts at 1, so the first session gets id 1. RegisterSession skips 0 if the counter wraps.
    /// </summary>
    static ulong nextSessionId = 1;
    /// <summary>
    /// Used to serialize request envelopes. The camelCase policy gives named record types in
    /// payloads, such as the autofill identifiers, the same property casing as the anonymous
    /// objects.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Per-session data kept on the managed side alongside the native handle. It holds the keyfile
    /// bytes needed to rewrap credentials, the pending save token and revision, and a cached
    /// security analysis result.
    /// </summary>
    sealed class SessionState : IDisposable
    {
        /// <summary>
        /// The keyfile is copied, so a caller can zero or reuse its own array without affecting the
        /// session.
        /// </summary>
        public SessionState(ulong sessionId, string handle, string vaultId, byte[]? keyfile)
        {
            SessionId = sessionId;
            Handle = handle;
            VaultId = vaultId;
            CurrentKeyfile = keyfile?.ToArray();
        }

        /// <summary>
        /// The id given to callers and used as the Sessions key. It is never 0.
        /// </summary>
        public ulong SessionId { get; }
        /// <summary>
        /// Opaque native session handle sent as sessionHandle in every session-bound request.
        /// </summary>
        public string Handle { get; }
        /// <summary>
        /// Vault id from the unlock or create summary. SuccessSummary falls back to it when a
        /// summary lacks vaultId.
        /// </summary>
        public string VaultId { get; }
        /// <summary>
        /// Null when the vault has no keyfile. SuccessSummary reports whether this is set, and
        /// RewrapCredentials sends it as the current keyfile.
        /// </summary>
        public byte[]? CurrentKeyfile { get; private set; }
        /// <summary>
        /// Token from the last vault.create, vault.unlock, vault.prepareSave or sync.resolve that
        /// still awaits vault.confirmPersisted.
        /// </summary>
        public string? PendingSaveToken { get; set; }
        /// <summary>
        /// Vault revision recorded together with PendingSaveToken. IsPreparedSaveCurrent compares
        /// it with the live revision to tell whether the prepared save is stale.
        /// </summary>
        public long PendingSaveRevision { get; set; }
        /// <summary>
        /// Cloned security.analyze result, reused while no compromised-password context is given.
        /// Every successful mutation, import, rewrap or sync resolution sets it back to null.
        /// </summary>
        public JsonElement? Security { get; set; }

        public void ReplaceKeyfile(byte[]? keyfile)
        {
            // Copied before the old copy is zeroed: a re-encrypt passes the session's own keyfile.
            var replacement = keyfile?.ToArray();
            // The old bytes are wiped before the reference is dropped, so the secret does not stay
            // in the abandoned array.
            if (CurrentKeyfile is not null)
            {
                CryptographicOperations.ZeroMemory(CurrentKeyfile);
            }

            CurrentKeyfile = replacement;
        }

        /// <summary>
        /// Called on lock. It wipes the keyfile and drops the save token and cached analysis; the
        /// native handle itself is released by vault.lock, not here.
        /// </summary>
        public void Dispose()
        {
            ReplaceKeyfile(null);
            PendingSaveToken = null;
            Security = null;
        }
    }

    /// <summary>
    /// Returns the native protocol number. Version compares it with ProtocolVersion before any JSON
    /// request is sent.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
    static extern uint passary_native_protocol_version();

    /// <summary>
    /// Takes the UTF-8 request bytes with an explicit length, so no terminator is needed. It
    /// returns a pointer to a UTF-8 response string that must be released with
    /// passary_native_string_free.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
    static extern nint passary_native_request_json(byte[] input, nuint inputLength);

    /// <summary>
    /// Frees a response string from passary_native_request_json. Call invokes it in a finally
    /// block, after the text has been copied into a managed string.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
    static extern void passary_native_string_free(nint value);

    /// <summary>
    /// The resolver must be registered before the first P/Invoke. An explicit static constructor
    /// runs before any static member of this class is used, including the extern methods.
    /// </summary>
    static PassaryCoreBridge()
    {
        NativeLibrary.SetDllImportResolver(typeof(PassaryCoreBridge).Assembly, ResolveNativeLibrary);
    }

    /// <summary>
    /// Loads the library only from the application's base directory, so the DLL beside the
    /// executable is used rather than one found on the search path.
    /// </summary>
    static IntPtr ResolveNativeLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!string.Equals(libraryName, NativeLibraryName, StringComparison.Ordinal))
        {
            // Returning zero for other libraries lets the runtime fall back to its default
            // resolution for them.
            return IntPtr.Zero;
        }

        return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "passary_platform.dll"));
    }

    /// <summary>
    /// Builds the version text shown to the user. It throws, instead of returning a failure, when
    /// the native protocol differs; when system.info fails it still returns the protocol part.
    /// </summary>
    public static string Version()
    {
        var protocolVersion = passary_native_protocol_version();
        // The version is checked before the first JSON call so that an incompatible library is
        // never sent an envelope it may not understand.
        if (protocolVersion != ProtocolVersion)
        {
            throw new InvalidOperationException("The Passary native protocol version is incompatible.");
        }
        // The storage label comes from deviceIdentityStorage when the native side reports one, and
        // otherwise the generic text is used.
        var identity = Call("system.info", new { });
        return identity.Ok
            ? $"protocol {protocolVersion} · V3 · {String(identity.Result, "deviceIdentityStorage") ?? "platform identity"}"
            : $"protocol {protocolVersion}";
    }

    /// <summary>
    /// Reads header data from an encrypted vault file without a password or session. Missing
    /// numeric or boolean fields come back as 0 or false through the lenient readers.
    /// </summary>
    public static CoreEnvelope<VaultInspection> InspectVault(byte[] vaultJson)
    {
        try
        {
            // The file bytes are decoded as UTF-8 and sent as a JSON string. Invalid UTF-8
            // sequences become replacement characters rather than throwing.
            var result = Call("vault.inspect", new
            {
                vaultJson = Encoding.UTF8.GetString(vaultJson)
            });
            if (!result.Ok)
            {
                return Failure<VaultInspection>(result.Error);
            }
            return new CoreEnvelope<VaultInspection>
            {
                Ok = true,
                Inspection = new VaultInspection(
                    Int32(result.Result, "fileFormatVersion"),
                    String(result.Result, "vaultId"),
                    Boolean(result.Result, "requiresMigration"))
            };
        }
        catch (Exception error)
        {
            return Failure<VaultInspection>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// Checks that a backup opens with the given credentials and belongs to the expected vault. The
    /// temporary native session is never registered in Sessions, so callers never see an id for it.
    /// </summary>
    public static CoreEnvelope<RecoveryVerification> VerifyEncryptedVault(
        byte[] vaultJson,
        string password,
        byte[]? keyfile,
        string expectedVaultId)
    {
        string? token = null;
        try
        {
            // With legacyMigration set to reject, an old-format backup fails instead of being
            // prepared for migration.
            var result = Call("vault.unlock", new
            {
                vaultJson = Encoding.UTF8.GetString(vaultJson),
                password,
                keyfileBase64 = keyfile is null ? null : Convert.ToBase64String(keyfile),
                legacyMigration = "reject"
            });
            if (!result.Ok)
            {
                return Failure<RecoveryVerification>(result.Error);
            }
            // The handle is stored before the vault id is checked, so the finally block still
            // locks the session when the id does not match or the summary is malformed.
            token = RequiredString(result.Result, "sessionHandle");
            var unlockedVaultId = RequiredString(result.Result.GetProperty("summary"), "vaultId");
            // Ordinal comparison: ids that differ only in case count as different vaults.
            return string.Equals(unlockedVaultId, expectedVaultId, StringComparison.Ordinal)
                ? new CoreEnvelope<RecoveryVerification> { Ok = true, Item = new(unlockedVaultId) }
                : Failure<RecoveryVerification>("The encrypted backup belongs to a different vault.");
        }
        catch (Exception error)
        {
            return Failure<RecoveryVerification>(FriendlyFailure(error));
        }
        finally
        {
            if (token is not null)
            {
                // Runs on success and on failure alike whenever a handle was obtained. The Ok
                // result of the lock call is not checked.
                Call("vault.lock", new { sessionHandle = token, discardChanges = false });
            }
        }
    }

    /// <summary>
    /// Opens a vault with password and optional keyfile and registers a session for it.
    /// prepareLegacyMigration asks the native side to prepare a V3 migration instead of rejecting
    /// older files, and unpersisted is passed through unchanged.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UnlockSession(
        byte[] vaultJson,
        string password,
        byte[]? keyfile,
        bool prepareLegacyMigration = false,
        bool unpersisted = false)
    {
        try
        {
            var result = Call("vault.unlock", new
            {
                vaultJson = Encoding.UTF8.GetString(vaultJson),
                password,
                keyfileBase64 = keyfile is null ? null : Convert.ToBase64String(keyfile),
                legacyMigration = prepareLegacyMigration ? "prepareV3" : "reject",
                unpersisted
            });
            if (!result.Ok)
            {
                return Failure<SessionSummary>(result.Error);
            }
            var summary = result.Result.GetProperty("summary");
            // Registration happens only after the native unlock succeeds, so a failed unlock
            // leaves Sessions untouched.
            var state = RegisterSession(
                RequiredString(result.Result, "sessionHandle"),
                RequiredString(summary, "vaultId"),
                keyfile);
            // Read with String, not RequiredString: an unlock that needs no save yields a null
            // pending token, whereas CreateEmptySession requires one.
            state.PendingSaveToken = String(result.Result, "saveToken");
            state.PendingSaveRevision = Int64(summary, "revision");
            return SuccessSummary(state, summary);
        }
        catch (Exception error)
        {
            return Failure<SessionSummary>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// Creates a device-unlock enrollment for an open session. The Base64 text is returned as ASCII
    /// bytes so the caller can store it as an opaque blob, and UnlockSessionWithDevice turns it
    /// back into text.
    /// </summary>
    public static CoreEnvelope<DeviceUnlockEnrollment> EnrollDeviceUnlock(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var response = Call("deviceUnlock.enroll", new { sessionHandle = state.Handle });
            if (!response.Ok)
            {
                return Failure<DeviceUnlockEnrollment>(response.Error);
            }
            var enrollment = Encoding.ASCII.GetBytes(RequiredString(response.Result, "enrollmentBase64"));
            return new CoreEnvelope<DeviceUnlockEnrollment>
            {
                Ok = true,
                Enrollment = new DeviceUnlockEnrollment(
                    RequiredString(response.Result, "vaultId"),
                    RequiredString(response.Result, "deviceId"),
                    enrollment)
            };
        });
    }

    /// <summary>
    /// Opens a vault with a stored device enrollment instead of a password. The session is
    /// registered without a keyfile, so later rewraps send no current keyfile.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UnlockSessionWithDevice(
        byte[] vaultJson,
        byte[] enrollment,
        bool unpersisted = false)
    {
        try
        {
            // Rejects an empty blob, or one over 8192 bytes, before calling native code.
            if (enrollment.Length is 0 or > 8192)
            {
                return Failure<SessionSummary>("The device-unlock enrollment is invalid.");
            }
            var response = Call("deviceUnlock.unlock", new
            {
                vaultJson = Encoding.UTF8.GetString(vaultJson),
                enrollmentBase64 = Encoding.ASCII.GetString(enrollment),
                unpersisted
            });
            if (!response.Ok)
            {
                return Failure<SessionSummary>(response.Error);
            }
            var summary = response.Result.GetProperty("summary");
            return SuccessSummary(RegisterSession(
                RequiredString(response.Result, "sessionHandle"),
                RequiredString(summary, "vaultId"),
                keyfile: null), summary);
        }
        catch (Exception error)
        {
            return Failure<SessionSummary>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// Asks the native side to start an enrollment for this device. The code and fingerprint come
    /// from the top level of the result; the device id and the request and expiry times come from
    /// its nested request object.
    /// </summary>
    public static CoreEnvelope<DeviceEnrollmentRequest> RequestDeviceEnrollment(byte[] vaultJson)
    {
        try
        {
            var response = Call("deviceEnrollment.request", new
            {
                vaultJson = Encoding.UTF8.GetString(vaultJson)
            });
            if (!response.Ok)
            {
                return Failure<DeviceEnrollmentRequest>(response.Error);
            }
            var request = response.Result.GetProperty("request");
            return new CoreEnvelope<DeviceEnrollmentRequest>
            {
                Ok = true,
                EnrollmentRequest = new DeviceEnrollmentRequest(
                    RequiredString(response.Result, "code"),
                    RequiredString(response.Result, "fingerprint"),
                    RequiredString(request, "deviceId"),
                    RequiredString(request, "requestedAt"),
                    RequiredString(request, "expiresAt"))
            };
        }
        catch (Exception error)
        {
            return Failure<DeviceEnrollmentRequest>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// Opens a vault through a device grant that another session has already approved. As with
    /// device unlock, no keyfile is stored for the session.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UnlockSessionWithEnrolledDevice(byte[] vaultJson)
    {
        try
        {
            var response = Call("deviceEnrollment.unlock", new
            {
                vaultJson = Encoding.UTF8.GetString(vaultJson)
            });
            if (!response.Ok)
            {
                return Failure<SessionSummary>(response.Error);
            }
            var summary = response.Result.GetProperty("summary");
            return SuccessSummary(RegisterSession(
                RequiredString(response.Result, "sessionHandle"),
                RequiredString(summary, "vaultId"),
                keyfile: null), summary);
        }
        catch (Exception error)
        {
            return Failure<SessionSummary>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// Creates a new vault with a random GUID id and empty items, folders and settings. createdAt
    /// and updatedAt use the same round-trip UTC timestamp, and the new session starts with a
    /// pending save token that must be confirmed after the encrypted file is written.
    /// </summary>
    public static CoreEnvelope<SessionSummary> CreateEmptySession(string password, byte[]? keyfile)
    {
        try
        {
            // The "O" format yields an ISO 8601 timestamp with offset, taken once so both fields
            // match exactly.
            var now = DateTimeOffset.UtcNow.ToString("O");
            var result = Call("vault.create", new
            {
                vault = new
                {
                    fileFormatVersion = 1,
                    id = Guid.NewGuid().ToString(),
                    createdAt = now,
                    updatedAt = now,
                    items = Array.Empty<object>(),
                    folders = Array.Empty<object>(),
                    settings = new { }
                },
                password,
                keyfileBase64 = keyfile is null ? null : Convert.ToBase64String(keyfile)
            });
            if (!result.Ok)
            {
                return Failure<SessionSummary>(result.Error);
            }
            var summary = result.Result.GetProperty("summary");
            var state = RegisterSession(
                RequiredString(result.Result, "sessionHandle"),
                RequiredString(summary, "vaultId"),
                keyfile);
            // Required here: a newly created vault must always be saved once.
            state.PendingSaveToken = RequiredString(result.Result, "saveToken");
            state.PendingSaveRevision = Int64(summary, "revision");
            return SuccessSummary(state, summary);
        }
        catch (Exception error)
        {
            return Failure<SessionSummary>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// The three scope wrappers differ only in the scope string sent to item.list: active, trash or
    /// all.
    /// </summary>
    public static CoreEnvelope<ItemSummary[]> ItemSummaries(ulong sessionId) =>
        ItemSummaries(sessionId, "active");

    public static CoreEnvelope<ItemSummary[]> TrashItemSummaries(ulong sessionId) =>
        ItemSummaries(sessionId, "trash");

    public static CoreEnvelope<ItemSummary[]> AllItemSummaries(ulong sessionId) =>
        ItemSummaries(sessionId, "all");

    /// <summary>
    /// Searches across both active and trashed items and returns only the matching item ids. Unlike
    /// ItemSummaries, it does not request sensitive collection previews.
    /// </summary>
    public static CoreEnvelope<string[]> SearchItemIds(ulong sessionId, string query)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("item.list", new
            {
                sessionHandle = state.Handle,
                scope = "all",
                query,
                previewDisclosure = "userVisible"
            });
            return result.Ok
                ? new CoreEnvelope<string[]>
                {
                    Ok = true,
                    Items = result.Result.GetProperty("items").EnumerateArray()
                        .Select(item => RequiredString(item, "id")).ToArray()
                }
                : Failure<string[]>(result.Error);
        });
    }

    /// <summary>
    /// Shared by the three scope wrappers. includeSensitiveCollectionPreviews asks for the per-type
    /// preview data that ItemSummary turns into ItemCollectionPreview.
    /// </summary>
    static CoreEnvelope<ItemSummary[]> ItemSummaries(ulong sessionId, string scope)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("item.list", new
            {
                sessionHandle = state.Handle,
                scope,
                includeSensitiveCollectionPreviews = true,
                previewDisclosure = "userVisible"
            });
            return result.Ok
                ? new CoreEnvelope<ItemSummary[]>
                {
                    Ok = true,
                    Items = result.Result.GetProperty("items").EnumerateArray()
                        .Select(ItemSummary).ToArray()
                }
                : Failure<ItemSummary[]>(result.Error);
        });
    }

    /// <summary>
    /// Finds credentials that match the given service identifiers. TOTP is excluded from the query,
    /// and missing match details fall back to empty strings, with transport falling back to
    /// "unknown".
    /// </summary>
    public static CoreEnvelope<NativeAutofillCandidate[]> AutofillCandidates(
        ulong sessionId,
        AutofillServiceIdentifier[] serviceIdentifiers,
        string purpose = "any")
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("autofill.queryCandidates", new
            {
                sessionHandle = state.Handle,
                serviceIdentifiers,
                purpose,
                includeTOTP = false
            });
            return result.Ok
                ? new CoreEnvelope<NativeAutofillCandidate[]>
                {
                    Ok = true,
                    Items = result.Result.GetProperty("candidates").EnumerateArray().Select(candidate =>
                        new NativeAutofillCandidate(
                            RequiredString(candidate, "itemId"),
                            RequiredString(candidate, "name"),
                            String(candidate, "username"),
                            Boolean(candidate, "hasPassword"),
                            Boolean(candidate, "hasTotp"),
                            candidate.GetProperty("serviceIdentifiers").EnumerateArray().Select(identifier =>
                                new AutofillServiceIdentifier(
                                    RequiredString(identifier, "kind"),
                                    RequiredString(identifier, "identifier"))).ToArray(),
                            String(candidate, "matchedIdentifier") ?? "",
                            String(candidate, "matchType") ?? "",
                            String(candidate, "transport") ?? "unknown",
                            Boolean(candidate, "canFill"))).ToArray()
                }
                : Failure<NativeAutofillCandidate[]>(result.Error);
        });
    }

    /// <summary>
    /// Reveals the username, password and any code for one autofill candidate. The
    /// systemCredentialPicker disclosure is sent instead of the userVisible value used elsewhere,
    /// and validForSeconds is nullable because a code may be absent.
    /// </summary>
    public static CoreEnvelope<NativeRevealedCredential> RevealAutofillCredential(
        ulong sessionId,
        string itemId,
        AutofillServiceIdentifier[] serviceIdentifiers,
        string purpose)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("autofill.revealCredential", new
            {
                sessionHandle = state.Handle,
                itemId,
                serviceIdentifiers,
                purpose,
                includeTOTP = false,
                disclosure = "systemCredentialPicker"
            });
            return result.Ok
                ? new CoreEnvelope<NativeRevealedCredential>
                {
                    Ok = true,
                    Item = new NativeRevealedCredential(
                        RequiredString(result.Result, "itemId"),
                        String(result.Result, "username"),
                        String(result.Result, "password"),
                        String(result.Result, "code"),
                        NullableInt32(result.Result, "validForSeconds"))
                }
                : Failure<NativeRevealedCredential>(result.Error);
        });
    }

    /// <summary>
    /// Lists passkeys with their lifecycle state. PasskeySummary fills missing optional fields with
    /// empty strings and the state with "active".
    /// </summary>
    public static CoreEnvelope<PasskeySummary[]> LifecyclePasskeys(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("passkey.lifecycleList", new
            {
                sessionHandle = state.Handle
            });
            return result.Ok
                ? new CoreEnvelope<PasskeySummary[]>
                {
                    Ok = true,
                    Passkeys = result.Result.GetProperty("passkeys").EnumerateArray()
                        .Select(PasskeySummary).ToArray()
                }
                : Failure<PasskeySummary[]>(result.Error);
        });
    }

    /// <summary>
    /// Changes a passkey's lifecycle state through the shared Mutation path. The state string is
    /// passed to native code unchecked.
    /// </summary>
    public static CoreEnvelope<SessionSummary> SetPasskeyState(
        ulong sessionId, string itemId, string passkeyId, string state) =>
        Mutation(sessionId, session => Call("passkey.lifecycleSetState", new
        {
            sessionHandle = session.Handle,
            itemId,
            passkeyId,
            state
        }));

    /// <summary>
    /// Lists device grants. Each entry is marked as current when its device id equals, ordinally,
    /// the currentDeviceId in the same response.
    /// </summary>
    public static CoreEnvelope<DeviceGrantSummary[]> DeviceGrants(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("deviceEnrollment.list", new
            {
                sessionHandle = state.Handle
            });
            if (!result.Ok)
            {
                return Failure<DeviceGrantSummary[]>(result.Error);
            }
            var currentDeviceId = RequiredString(result.Result, "currentDeviceId");
            return new CoreEnvelope<DeviceGrantSummary[]>
            {
                Ok = true,
                Devices = result.Result.GetProperty("devices").EnumerateArray()
                    .Select(device => DeviceGrantSummary(device, currentDeviceId))
                    .ToArray()
            };
        });
    }

    /// <summary>
    /// Returns vault settings as a mutable JsonObject. The raw JSON is parsed again because the
    /// JsonElement cannot be edited, and a JSON null becomes an empty object.
    /// </summary>
    public static CoreEnvelope<JsonObject> VaultSettings(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("settings.get", new
            {
                sessionHandle = state.Handle
            });
            return result.Ok
                ? new CoreEnvelope<JsonObject>
                {
                    Ok = true,
                    Settings = JsonNode.Parse(
                        result.Result.GetProperty("settings").GetRawText())?.AsObject()
                        ?? []
                }
                : Failure<JsonObject>(result.Error);
        });
    }

    /// <summary>
    /// Sends the whole settings object. The caller usually edits the object returned by
    /// VaultSettings and passes it back.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UpdateVaultSettings(
        ulong sessionId,
        JsonObject settings) =>
        Mutation(sessionId, session => Call("settings.update", new
        {
            sessionHandle = session.Handle,
            settings
        }));

    /// <summary>
    /// Compares the open vault with an encrypted remote copy and lists record conflicts without
    /// changing anything. The resolution choices for ResolveSync are keyed by the conflict ids
    /// returned here.
    /// </summary>
    public static CoreEnvelope<SyncReview> ReviewSync(ulong sessionId, string encryptedRemote)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("sync.review", new
            {
                sessionHandle = state.Handle,
                encryptedVault = encryptedRemote
            });
            if (!result.Ok)
            {
                return Failure<SyncReview>(result.Error);
            }
            var conflicts = result.Result.GetProperty("recordConflicts").EnumerateArray()
                .Select(value => new SyncRecordConflict(
                    RequiredString(value, "id"),
                    RequiredString(value, "recordId"),
                    RequiredString(value, "entityType"),
                    RequiredString(value, "entityId"),
                    RequiredString(value, "label"),
                    RequiredString(value, "localTimestamp"),
                    RequiredString(value, "remoteTimestamp")))
                .ToArray();
            return new CoreEnvelope<SyncReview>
            {
                Ok = true,
                Review = new SyncReview(
                    RequiredString(result.Result, "vaultId"),
                    RequiredString(result.Result, "relationship"),
                    RequiredString(result.Result, "localUpdatedAt"),
                    RequiredString(result.Result, "remoteUpdatedAt"),
                    conflicts,
                    Boolean(result.Result, "credentialWrapConflict"),
                    Boolean(result.Result, "localDeviceRevoked"))
            };
        });
    }

    /// <summary>
    /// Merges the remote copy using per-conflict choices and an optional credential-wrap choice.
    /// The returned encrypted vault and save token must be written and then confirmed with
    /// ConfirmPersisted.
    /// </summary>
    public static CoreEnvelope<SyncResolutionResult> ResolveSync(
        ulong sessionId,
        string encryptedRemote,
        IReadOnlyDictionary<string, string> recordChoices,
        string? credentialWrapChoice)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("sync.resolve", new
            {
                sessionHandle = state.Handle,
                encryptedVault = encryptedRemote,
                resolution = new
                {
                    recordChoices,
                    credentialWrapChoice
                }
            });
            if (!result.Ok)
            {
                return Failure<SyncResolutionResult>(result.Error);
            }
            // A new pending token and revision replace any earlier prepared save, and the security
            // cache is cleared because the merge can change items.
            state.PendingSaveToken = RequiredString(result.Result, "saveToken");
            state.Security = null;
            var summary = result.Result.GetProperty("summary");
            state.PendingSaveRevision = Int64(summary, "revision");
            return new CoreEnvelope<SyncResolutionResult>
            {
                Ok = true,
                Resolution = new SyncResolutionResult(
                    RequiredString(result.Result, "encryptedVault"),
                    state.PendingSaveToken,
                    Boolean(summary, "dirty"))
            };
        });
    }

    /// <summary>
    /// Shows the fingerprint and request times for an enrollment code before approval, so the user
    /// can compare them with the requesting device.
    /// </summary>
    public static CoreEnvelope<DeviceEnrollmentReview> ReviewDeviceEnrollment(
        ulong sessionId,
        string enrollmentCode)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("deviceEnrollment.review", new
            {
                sessionHandle = state.Handle,
                code = enrollmentCode
            });
            if (!result.Ok)
            {
                return Failure<DeviceEnrollmentReview>(result.Error);
            }
            var request = result.Result.GetProperty("request");
            return new CoreEnvelope<DeviceEnrollmentReview>
            {
                Ok = true,
                EnrollmentReview = new DeviceEnrollmentReview(
                    RequiredString(result.Result, "fingerprint"),
                    RequiredString(request, "deviceId"),
                    RequiredString(request, "requestedAt"),
                    RequiredString(request, "expiresAt"))
            };
        });
    }

    /// <summary>
    /// Device approval and revocation change the vault's credential grants, so they go through
    /// Mutation and return a fresh summary.
    /// </summary>
    public static CoreEnvelope<SessionSummary> ApproveDeviceEnrollment(
        ulong sessionId,
        string enrollmentCode) => Mutation(sessionId, session =>
        Call("deviceEnrollment.approve", new
        {
            sessionHandle = session.Handle,
            code = enrollmentCode
        }));

    public static CoreEnvelope<SessionSummary> RevokeDeviceGrant(
        ulong sessionId,
        string deviceId) => Mutation(sessionId, session =>
        Call("deviceEnrollment.revoke", new
        {
            sessionHandle = session.Handle,
            deviceId
        }));

    public static CoreEnvelope<SessionSummary> DeletePasskey(
        ulong sessionId,
        string itemId,
        string passkeyId) => Mutation(sessionId, session =>
        Call("passkey.lifecycleDelete", new
        {
            sessionHandle = session.Handle,
            itemId,
            passkeyId
        }));

    /// <summary>
    /// Maps one passkey entry. The identifying fields are required, so a malformed entry throws and
    /// the whole listing becomes a failure in WithSession.
    /// </summary>
    static PasskeySummary PasskeySummary(JsonElement passkey)
    {
        return new PasskeySummary(
            RequiredString(passkey, "itemId"),
            RequiredString(passkey, "itemName"),
            RequiredString(passkey, "passkeyId"),
            RequiredString(passkey, "credentialId"),
            RequiredString(passkey, "rpId"),
            String(passkey, "username") ?? "",
            String(passkey, "userDisplayName") ?? "",
            String(passkey, "userHandle") ?? "",
            String(passkey, "createdAt") ?? "",
            String(passkey, "updatedAt") ?? "",
            String(passkey, "state") ?? "active",
            Boolean(passkey, "backupEligible"),
            Boolean(passkey, "backupState"));
    }

    /// <summary>
    /// Folders and tags both come from one organization.list call. Each method makes its own call
    /// and reads only its own array.
    /// </summary>
    public static CoreEnvelope<FolderSummary[]> FolderSummaries(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Organization(state);
            if (!result.Ok)
            {
                return Failure<FolderSummary[]>(result.Error);
            }
            return new CoreEnvelope<FolderSummary[]>
            {
                Ok = true,
                Folders = result.Result.GetProperty("organization")
                    .GetProperty("folders").EnumerateArray()
                    .Select(FolderSummary).ToArray()
            };
        });
    }

    public static CoreEnvelope<TagSummary[]> TagSummaries(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Organization(state);
            if (!result.Ok) return Failure<TagSummary[]>(result.Error);
            var tags = result.Result.GetProperty("organization").GetProperty("tags")
                .EnumerateArray().Select(TagSummary).ToArray();
            return new CoreEnvelope<TagSummary[]> { Ok = true, Tags = tags };
        });
    }


    /// <summary>
    /// Reveals one full item, including secrets, with userVisible disclosure and maps it through
    /// the private ItemDetail overload.
    /// </summary>
    public static CoreEnvelope<ItemDetail> ItemDetail(ulong sessionId, string itemId)
    {
        return WithSession(sessionId, state =>
        {
            var result = RevealItem(state, itemId);
            return result.Ok
                ? new CoreEnvelope<ItemDetail> { Ok = true, Item = ItemDetail(result.Result.GetProperty("item")) }
                : Failure<ItemDetail>(result.Error);
        });
    }
    /// <summary>
    /// The new item always starts as a login, but ApplyItemEdit then sets the type from the input.
    /// </summary>
    public static CoreEnvelope<SessionSummary> AddItem(ulong sessionId, ItemEditInput input)
    {
        return Mutation(sessionId, state =>
        {
            var item = NewItem(input);
            return Call("item.create", new { sessionHandle = state.Handle, item });
        });
    }

    /// <summary>
    /// Edits work on the item as it is currently stored, so fields that the editor does not show,
    /// such as attachments or passkeys, pass through unchanged to item.update.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UpdateItem(ulong sessionId, string itemId, ItemEditInput input)
    {
        return Mutation(sessionId, state =>
        {
            var current = RevealItem(state, itemId);
            // A reveal failure is returned as-is, and MutationForState turns it into a failure
            // envelope.
            if (!current.Ok) return current;
            var item = JsonNode.Parse(current.Result.GetProperty("item").GetRawText())?.AsObject()
                ?? throw new InvalidOperationException("The native item response is invalid.");
            ApplyItemEdit(item, input, isNew: false);
            // These fields belong to the native side. Removing them leaves only user-editable data
            // in the update, and the item id travels separately as itemId.
            foreach (var nativeField in new[] { "id", "createdAt", "updatedAt", "deletedAt", "purgeAfter", "history" })
            {
                item.Remove(nativeField);
            }
            return Call("item.update", new
            {
                sessionHandle = state.Handle,
                itemId,
                item
            });
        });
    }

    /// <summary>
    /// A single delete is a one-element bulk trash, so it moves the item to trash rather than
    /// purging it.
    /// </summary>
    public static CoreEnvelope<SessionSummary> DeleteItem(ulong sessionId, string itemId) =>
        BulkDeleteItems(sessionId, [itemId]);

    public static CoreEnvelope<SessionSummary> BulkDeleteItems(ulong sessionId, string[] itemIds) =>
        Mutation(sessionId, state => Call("item.trash", new
        {
            sessionHandle = state.Handle,
            itemIds
        }));

    public static CoreEnvelope<SessionSummary> RestoreItems(ulong sessionId, string[] itemIds) =>
        Mutation(sessionId, state => Call("item.restore", new
        {
            sessionHandle = state.Handle,
            itemIds
        }));

    /// <summary>
    /// Purge removes trashed items permanently, whereas BulkDeleteItems only moves them to trash.
    /// </summary>
    public static CoreEnvelope<SessionSummary> PurgeItems(ulong sessionId, string[] itemIds) =>
        Mutation(sessionId, state => Call("item.purge", new
        {
            sessionHandle = state.Handle,
            itemIds
        }));

    public static CoreEnvelope<SessionSummary> RestoreItemVersion(ulong sessionId, string itemId, string versionId) =>
        Mutation(sessionId, state => Call("item.restoreVersion", new
        {
            sessionHandle = state.Handle,
            itemId,
            versionId
        }));

    public static CoreEnvelope<SessionSummary> ClearItemHistory(ulong sessionId, string itemId) =>
        Mutation(sessionId, state => Call("item.clearHistory", new
        {
            sessionHandle = state.Handle,
            itemId
        }));

    /// <summary>
    /// Reads the recovery policy. A missing number reads as 0, so a malformed policy shows zeros
    /// instead of failing.
    /// </summary>
    public static CoreEnvelope<RecoveryPolicy> GetRecoveryPolicy(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("recovery.getPolicy", new
            {
                sessionHandle = state.Handle
            });
            if (!result.Ok)
            {
                return Failure<RecoveryPolicy>(result.Error);
            }
            var policy = result.Result.GetProperty("policy");
            return new CoreEnvelope<RecoveryPolicy>
            {
                Ok = true,
                Item = new RecoveryPolicy(
                    Int32(policy, "trashRetentionDays"),
                    Int32(policy, "automaticSnapshotIntervalHours"),
                    Int32(policy, "automaticSnapshotRetentionDays"),
                    Int32(policy, "maxAutomaticSnapshots"),
                    Int32(policy, "restoreVerificationIntervalDays"))
            };
        });
    }

    /// <summary>
    /// The record is rebuilt into an anonymous object so the property names sent match the ones
    /// GetRecoveryPolicy reads.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UpdateRecoveryPolicy(
        ulong sessionId,
        RecoveryPolicy policy) =>
        Mutation(sessionId, state => Call("recovery.updatePolicy", new
        {
            sessionHandle = state.Handle,
            policy = new
            {
                trashRetentionDays = policy.TrashRetentionDays,
                automaticSnapshotIntervalHours = policy.AutomaticSnapshotIntervalHours,
                automaticSnapshotRetentionDays = policy.AutomaticSnapshotRetentionDays,
                maxAutomaticSnapshots = policy.MaxAutomaticSnapshots,
                restoreVerificationIntervalDays = policy.RestoreVerificationIntervalDays
            }
        }));

    public static CoreEnvelope<SessionSummary> ApplyTrashRetention(ulong sessionId) =>
        Mutation(sessionId, state => Call("recovery.applyTrashRetention", new
        {
            sessionHandle = state.Handle
        }));

    public static CoreEnvelope<SessionSummary> BulkMarkFavorite(ulong sessionId, string[] itemIds, bool favorite) =>
        Mutation(sessionId, state => Call("item.setFavorite", new
        {
            sessionHandle = state.Handle,
            itemIds,
            favorite
        }));


    /// <summary>
    /// Records use of an item. It goes through Mutation, so it also returns a summary and clears
    /// the security cache.
    /// </summary>
    public static CoreEnvelope<SessionSummary> MarkItemUsed(ulong sessionId, string itemId) =>
        Mutation(sessionId, state => Call("item.markUsed", new
        {
            sessionHandle = state.Handle,
            itemId
        }));

    public static CoreEnvelope<SessionSummary> BulkMoveItems(ulong sessionId, string[] itemIds, string folderId) =>
        Mutation(sessionId, state => Call("folder.moveItems", new
        {
            sessionHandle = state.Handle,
            itemIds,
            folderId
        }));

    public static CoreEnvelope<SessionSummary> BulkAddTags(ulong sessionId, string[] itemIds, string[] tags) =>
        Mutation(sessionId, state => Call("tag.addToItems", new
        {
            sessionHandle = state.Handle,
            itemIds,
            tags
        }));

    public static CoreEnvelope<SessionSummary> BulkRemoveTag(ulong sessionId, string[] itemIds, string tag) =>
        Mutation(sessionId, state => Call("tag.removeFromItems", new
        {
            sessionHandle = state.Handle,
            itemIds,
            tag
        }));

    /// <summary>
    /// The attachment bytes travel as Base64 inside the JSON envelope, which Call zeroes after
    /// sending.
    /// </summary>
    public static CoreEnvelope<SessionSummary> AddAttachment(ulong sessionId, string itemId, string name, string mimeType, byte[] bytes) =>
        Mutation(sessionId, state => Call("attachment.add", new
        {
            sessionHandle = state.Handle,
            itemId,
            name,
            mimeType,
            bytesBase64 = Convert.ToBase64String(bytes)
        }));

    /// <summary>
    /// Returns decoded attachment bytes. A response with malformed Base64 gives a failure message
    /// instead of an exception.
    /// </summary>
    public static CoreEnvelope<byte[]> ReadAttachment(ulong sessionId, string itemId, string attachmentId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("attachment.read", new
            {
                sessionHandle = state.Handle,
                itemId,
                attachmentId,
                disclosure = "userVisible"
            });
            if (!result.Ok) return Failure<byte[]>(result.Error);
            try
            {
                return new CoreEnvelope<byte[]>
                {
                    Ok = true,
                    Attachment = Convert.FromBase64String(RequiredString(result.Result, "bytesBase64"))
                };
            }
            catch (FormatException)
            {
                return Failure<byte[]>("The native attachment response is invalid.");
            }
        });
    }

    public static CoreEnvelope<SessionSummary> RemoveAttachment(ulong sessionId, string itemId, string attachmentId) =>
        Mutation(sessionId, state => Call("attachment.remove", new
        {
            sessionHandle = state.Handle,
            itemId,
            attachmentId
        }));

    /// <summary>
    /// FolderEditInput fields map directly to name, parentId and icon; a null parentId is sent as
    /// JSON null.
    /// </summary>
    public static CoreEnvelope<SessionSummary> AddFolder(ulong sessionId, FolderEditInput input) =>
        Mutation(sessionId, state => Call("folder.create", new
        {
            sessionHandle = state.Handle,
            name = input.Name,
            parentId = input.ParentId,
            icon = input.Icon
        }));

    public static CoreEnvelope<SessionSummary> UpdateFolder(ulong sessionId, string folderId, FolderEditInput input) =>
        Mutation(sessionId, state => Call("folder.update", new
        {
            sessionHandle = state.Handle,
            folderId,
            name = input.Name,
            parentId = input.ParentId,
            icon = input.Icon
        }));

    /// <summary>
    /// Moves every item of the source folder, active or trashed, into the target folder, or to no
    /// folder when the target is null. An empty folder changes nothing.
    /// </summary>
    public static CoreEnvelope<SessionSummary> MergeFolders(ulong sessionId, string sourceFolderId, string? targetFolderId)
    {
        // A separate lookup through AllItemSummaries, so trashed items are moved as well; a failed
        // listing stops the merge.
        var items = AllItemSummaries(sessionId);
        if (!items.Ok) return Failure<SessionSummary>(items.Error ?? "");
        var itemIds = (items.Items ?? []).Where(item => item.FolderId == sourceFolderId).Select(item => item.Id).ToArray();
        // When nothing needs moving, the current summary is returned, so the caller gets the same
        // envelope shape as after a move.
        return itemIds.Length == 0 ? GetSessionSummary(sessionId) : BulkMoveItems(sessionId, itemIds, targetFolderId!);
    }

    /// <summary>
    /// Deletes the folder through native code. What happens to the folder's items is decided there.
    /// </summary>
    public static CoreEnvelope<SessionSummary> DeleteFolder(ulong sessionId, string folderId) =>
        Mutation(sessionId, state => Call("folder.delete", new
        {
            sessionHandle = state.Handle,
            folderId
        }));

    public static CoreEnvelope<SessionSummary> RenameTag(ulong sessionId, string oldTag, string newTag) =>
        Mutation(sessionId, state => Call("tag.rename", new
        {
            sessionHandle = state.Handle,
            oldTag,
            newTag
        }));

    public static CoreEnvelope<SessionSummary> DeleteTag(ulong sessionId, string tag) =>
        Mutation(sessionId, state => Call("tag.delete", new
        {
            sessionHandle = state.Handle,
            tag
        }));

    /// <summary>
    /// Merges several source tags into one target tag in a single native call.
    /// </summary>
    public static CoreEnvelope<SessionSummary> MergeTags(ulong sessionId, string[] sources, string target) =>
        Mutation(sessionId, state => Call("tag.merge", new
        {
            sessionHandle = state.Handle,
            sources,
            target
        }));

    /// <summary>
    /// Undoes the most recent tag action recorded by the native side. It takes no arguments beyond
    /// the session.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UndoTagAction(ulong sessionId) =>
        Mutation(sessionId, state => Call("tag.undoLast", new
        {
            sessionHandle = state.Handle
        }));

    /// <summary>
    /// Sets tag metadata even for a tag that no item uses yet. The tag name is first looked up in
    /// the organization list, and a missing tag is created before its metadata is updated.
    /// </summary>
    public static CoreEnvelope<SessionSummary> UpdateTagMetadata(ulong sessionId, string tag, TagMetadataInput input)
    {
        return WithSession(sessionId, state =>
        {
            var organization = Organization(state);
            if (!organization.Ok) return Failure<SessionSummary>(organization.Error);
            // Compares names exactly, so a tag whose name differs only in case is created as a
            // separate tag.
            var tagExists = organization.Result.GetProperty("organization").GetProperty("tags")
                .EnumerateArray().Any(value => String(value, "name") == tag);
            if (!tagExists)
            {
                var created = Call("tag.create", new
                {
                    sessionHandle = state.Handle,
                    tag
                });
                // The create call's summary is ignored; the summary and cache reset come from the
                // later metadata update.
                if (!created.Ok) return Failure<SessionSummary>(created.Error);
            }
            return MutationForState(sessionId, state, Call("tag.updateMetadata", new
            {
                sessionHandle = state.Handle,
                tag,
                deprecated = input.Deprecated,
                icon = input.Icon,
                aliases = input.Aliases
            }));
        });
    }

    /// <summary>
    /// The text is encoded to a fresh UTF-8 array, which Import zeroes when it finishes.
    /// </summary>
    public static CoreEnvelope<ImportSummary> ImportGoogleCsv(ulong sessionId, string csv) =>
        Import(sessionId, "google-csv", Encoding.UTF8.GetBytes(csv), password: null, keyfile: null);

    public static CoreEnvelope<ImportSummary> ImportBitwardenJson(ulong sessionId, string json) =>
        Import(sessionId, "bitwarden-json", Encoding.UTF8.GetBytes(json), password: null, keyfile: null);

    /// <summary>
    /// A KeePass file can also need a password and keyfile. An empty password is sent as null, and
    /// the folder structure is kept by default.
    /// </summary>
    public static CoreEnvelope<ImportSummary> ImportKeePassKdbx(
        ulong sessionId,
        byte[] kdbx,
        string password,
        byte[]? keyfile,
        bool keepFolderStructure = true)
    {
        return Import(
            sessionId,
            "keepass-kdbx",
            kdbx,
            password: string.IsNullOrEmpty(password) ? null : password,
            keyfile,
            keepFolderStructure);
    }

    /// <summary>
    /// Prepares an encrypted save: the native side returns the vault text and a save token. The
    /// caller writes the text and then confirms it with ConfirmPersisted using the same token.
    /// </summary>
    public static CoreEnvelope<string> ExportVault(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("vault.prepareSave", new { sessionHandle = state.Handle });
            if (!result.Ok) return Failure<string>(result.Error);
            // Overwrites any earlier pending token, so only the latest prepared save can be
            // confirmed implicitly.
            state.PendingSaveToken = RequiredString(result.Result, "saveToken");
            state.PendingSaveRevision = Int64(result.Result.GetProperty("summary"), "revision");
            return new CoreEnvelope<string>
            {
                Ok = true,
                SaveToken = state.PendingSaveToken,
                VaultJson = RequiredString(result.Result, "encryptedVault")
            };
        });
    }

    /// <summary>
    /// True only when the token is still the session's pending one and the live revision still
    /// equals the revision recorded when it was prepared; any change in between makes the prepared
    /// save stale.
    /// </summary>
    public static bool IsPreparedSaveCurrent(ulong sessionId, string saveToken) =>
        WithSession(sessionId, state =>
        {
            if (state.PendingSaveToken != saveToken)
            {
                // A token that differs from the pending one is answered without a native call;
                // this envelope leaves Ok unset.
                return new CoreEnvelope<bool>();
            }
            var summary = Call("vault.summary", new { sessionHandle = state.Handle });
            return new CoreEnvelope<bool>
            {
                Ok = summary.Ok && Int64(summary.Result, "revision") == state.PendingSaveRevision
            };
        }).Ok;

    /// <summary>
    /// Tells the native side that a prepared save is on disk. With no token given, the session's
    /// pending token is used.
    /// </summary>
    public static CoreEnvelope<SessionSummary> ConfirmPersisted(ulong sessionId, string? saveToken = null)
    {
        return WithSession(sessionId, state =>
        {
            var token = saveToken ?? state.PendingSaveToken;
            if (token is null)
            {
                return Failure<SessionSummary>("There is no prepared vault save to confirm.");
            }
            var result = Call("vault.confirmPersisted", new
            {
                sessionHandle = state.Handle,
                saveToken = token
            });
            if (!result.Ok) return Failure<SessionSummary>(result.Error);
            // The pending token is cleared only when it is the one confirmed, so confirming an
            // older token leaves a newer prepared save pending.
            if (state.PendingSaveToken == token)
            {
                state.PendingSaveToken = null;
            }
            return SuccessSummary(state, result.Result.GetProperty("summary"));
        });
    }

    /// <summary>
    /// Records that the passkey data identified by the given SHA-256 has been backed up. The
    /// destination is always the encrypted backup.
    /// </summary>
    public static CoreEnvelope<SessionSummary> ConfirmPasskeyBackup(
        ulong sessionId,
        string backedUpGenerationSha256)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("passkey.confirmBackup", new
            {
                sessionHandle = state.Handle,
                destinationId = "encryptedBackup",
                backedUpGenerationSha256
            });
            if (!result.Ok)
            {
                return Failure<SessionSummary>(result.Error);
            }
            return SuccessSummary(state, result.Result.GetProperty("summary"));
        });
    }

    /// <summary>
    /// Unlike the mutation paths, the summary here is the whole vault.summary result rather than a
    /// nested summary property.
    /// </summary>
    public static CoreEnvelope<SessionSummary> GetSessionSummary(ulong sessionId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("vault.summary", new { sessionHandle = state.Handle });
            return result.Ok
                ? SuccessSummary(state, result.Result)
                : Failure<SessionSummary>(result.Error);
        });
    }

    /// <summary>
    /// Returns null both when the session is not open and when the native summary call fails.
    /// </summary>
    public static long? SessionRevision(ulong sessionId)
    {
        var result = WithSession(sessionId, state =>
        {
            var summary = Call("vault.summary", new { sessionHandle = state.Handle });
            return summary.Ok
                ? new CoreEnvelope<long> { Ok = true, Item = Int64(summary.Result, "revision") }
                : Failure<long>(summary.Error);
        });
        // Item holds the revision when the summary succeeds.
        return result.Ok ? result.Item : null;
    }

    /// <summary>
    /// Changes the password and keeps or changes the keyfile. Passing null removes the keyfile, and
    /// the session's stored keyfile becomes null as well.
    /// </summary>
    public static CoreEnvelope<SessionSummary> RekeySession(
        ulong sessionId,
        string currentPassword,
        string newPassword,
        byte[]? keyfile) =>
        RewrapCredentials(sessionId, currentPassword, newPassword, keyfile);

    /// <summary>
    /// Keeps the password and swaps the keyfile by passing the current password as the new one.
    /// </summary>
    public static CoreEnvelope<SessionSummary> ReplaceSessionKeyfile(
        ulong sessionId,
        string currentPassword,
        byte[]? keyfile) =>
        RewrapCredentials(sessionId, currentPassword, currentPassword, keyfile);

    /// <summary>
    /// Rewraps with unchanged password and keyfile. The session's own keyfile array is passed as
    /// the new keyfile, which is why ReplaceKeyfile copies before zeroing.
    /// </summary>
    public static CoreEnvelope<SessionSummary> ReencryptSession(
        ulong sessionId,
        string currentPassword)
    {
        return WithSession(sessionId, state =>
            RewrapCredentials(sessionId, currentPassword, currentPassword, state.CurrentKeyfile));
    }

    /// <summary>
    /// Gives the SHA-256 fingerprint of the session's keyfile, or a failure when the session has
    /// none.
    /// </summary>
    public static CoreEnvelope<string> SessionKeyfileFingerprint(ulong sessionId)
    {
        return WithSession(sessionId, state => state.CurrentKeyfile is not null
            ? new CoreEnvelope<string> { Ok = true, Fingerprint = Fingerprint(state.CurrentKeyfile) }
            : Failure<string>("This vault session does not use a keyfile."));
    }

    /// <summary>
    /// Maps the analysis metrics. The history-reuse count is read from the issueCounts map under
    /// "password-history-reuse", and is 0 when the map or key is missing.
    /// </summary>
    public static CoreEnvelope<SecurityMetrics> SecurityMetrics(
        ulong sessionId, IReadOnlyDictionary<string, int>? compromisedPasswords = null)
    {
        return WithSession(sessionId, state =>
        {
            var result = SecurityAnalysis(state, compromisedPasswords);
            if (!result.Ok)
            {
                return Failure<SecurityMetrics>(result.Error);
            }
            var metrics = result.Result.GetProperty("metrics");
            return new CoreEnvelope<SecurityMetrics>
            {
                Ok = true,
                Metrics = new SecurityMetrics(
                    Int32(metrics, "healthScore"),
                    String(metrics, "status") ?? "unknown",
                    Int32(metrics, "criticalCount"),
                    Int32(metrics, "warningCount"),
                    Int32(metrics, "infoCount"),
                    Int32(metrics, "compromisedCount"),
                    Int32(metrics, "hardeningCount"),
                    Int32(metrics, "cleanupCount"),
                    Int32(metrics, "weakCount"),
                    Int32(metrics, "reusedCount"),
                    metrics.TryGetProperty("issueCounts", out var issueCounts)
                        ? Int32Map(issueCounts).GetValueOrDefault("password-history-reuse") : 0,
                    Int32(metrics, "totalIssues"),
                    metrics.TryGetProperty("issueCounts", out issueCounts)
                        ? Int32Map(issueCounts)
                        : new Dictionary<string, int>(StringComparer.Ordinal))
            };
        });
    }

    /// <summary>
    /// Lists individual findings. Missing detail maps become empty dictionaries, and the item type
    /// defaults to login.
    /// </summary>
    public static CoreEnvelope<SecurityIssue[]> SecurityIssues(
        ulong sessionId, IReadOnlyDictionary<string, int>? compromisedPasswords = null)
    {
        return WithSession(sessionId, state =>
        {
            var result = SecurityAnalysis(state, compromisedPasswords);
            if (!result.Ok)
            {
                return Failure<SecurityIssue[]>(result.Error);
            }
            var issues = result.Result.GetProperty("issues").EnumerateArray().Select(issue =>
                new SecurityIssue(
                    RequiredString(issue, "itemId"), RequiredString(issue, "itemName"),
                    String(issue, "itemType") ?? "login", Strings(issue, "types"),
                    issue.TryGetProperty("details", out var details) ? StringMap(details)
                        : new Dictionary<string, string>(StringComparer.Ordinal),
                    Strings(issue, "actions"),
                    String(issue, "url"), String(issue, "folder"),
                    Strings(issue, "tags"), String(issue, "lastUpdated") ?? "")).ToArray();
            return new CoreEnvelope<SecurityIssue[]> { Ok = true, Issues = issues };
        });
    }

    /// <summary>
    /// Returns the names of other items that use the given password. currentItemId lets the native
    /// side leave out the item being edited.
    /// </summary>
    public static CoreEnvelope<string[]> PasswordReuseNames(
        ulong sessionId, string password, string currentItemId)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("security.checkPasswordReuse", new
            {
                sessionHandle = state.Handle,
                password,
                currentItemId,
                disclosure = "userVisible"
            });
            return result.Ok
                ? new CoreEnvelope<string[]>
                {
                    Ok = true,
                    Items = result.Result.GetProperty("matches").EnumerateArray()
                        .Select(match => RequiredString(match, "itemName")).ToArray()
                }
                : Failure<string[]>(result.Error);
        });
    }

    /// <summary>
    /// A null totpId is sent as JSON null, so the native side picks which of the item's TOTP
    /// configurations to use.
    /// </summary>
    public static CoreEnvelope<string> TotpCode(ulong sessionId, string itemId, string? totpId = null)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("totp.generate", new
            {
                sessionHandle = state.Handle,
                itemId,
                totpId,
                disclosure = "userVisible"
            });
            return result.Ok
                ? new CoreEnvelope<string> { Ok = true, Code = RequiredString(result.Result, "code") }
                : Failure<string>(result.Error);
        });
    }

    /// <summary>
    /// Random password with all four character classes and ambiguous characters excluded. The
    /// diceware values are placeholders that GeneratePassword(options) drops for non-diceware
    /// types.
    /// </summary>
    public static CoreEnvelope<string> GeneratePassword(nuint length = 16)
    {
        // The checked cast throws OverflowException for a length above int.MaxValue, before the
        // try block of the called overload.
        var result = GeneratePassword(new GeneratorOptions(
            "random", checked((int)length), true, true, true, true, false, 6, "-"));
        return result.Ok && result.Generator is not null
            ? new CoreEnvelope<string> { Ok = true, Password = result.Generator.Password }
            : Failure<string>(result.Error);
    }

    /// <summary>
    /// Calls the native generator and adds locally derived strength text. Length is sent only for
    /// non-diceware types, and the word count and separator only for diceware, so unused options
    /// are null in the payload.
    /// </summary>
    public static CoreEnvelope<GeneratedPassword> GeneratePassword(GeneratorOptions options)
    {
        try
        {
            var result = Call("generator.generate", new
            {
                configuration = new
                {
                    candidateType = options.Type,
                    length = options.Type == "diceware" ? null : (int?)options.Length,
                    lowercase = options.Lowercase,
                    uppercase = options.Uppercase,
                    numbers = options.Numbers,
                    symbols = options.Symbols,
                    ambiguous = options.Ambiguous,
                    dicewareWords = options.Type == "diceware" ? options.DicewareWords : (int?)null,
                    dicewareSeparator = options.Type == "diceware" ? options.DicewareSeparator : null
                },
                disclosure = "userVisible"
            });
            if (!result.Ok)
            {
                return Failure<GeneratedPassword>(result.Error);
            }
            var password = RequiredString(result.Result, "password");
            return new CoreEnvelope<GeneratedPassword>
            {
                Ok = true,
                Generator = GeneratedPassword(password, options, result.Result)
            };
        }
        catch (Exception error)
        {
            return Failure<GeneratedPassword>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// Creates a 32-byte random keyfile and returns it as Base64 with its fingerprint. The raw
    /// bytes are wiped after encoding, so only the Base64 text keeps the key.
    /// </summary>
    public static CoreEnvelope<GeneratedKeyfile> GenerateKeyfile()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        try
        {
            return new CoreEnvelope<GeneratedKeyfile>
            {
                Ok = true,
                Keyfile = new GeneratedKeyfile(
                    "passary-keyfile.bin",
                    Convert.ToBase64String(bytes),
                    Fingerprint(bytes))
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Validates before fingerprinting, so an oversized keyfile gets the size failure instead of a
    /// fingerprint.
    /// </summary>
    public static CoreEnvelope<string> KeyfileFingerprint(byte[] keyfile)
    {
        var validation = ValidateKeyfile(keyfile);
        return !validation.Ok
            ? Failure<string>(validation.Error)
            : new CoreEnvelope<string>
            {
                Ok = true,
                Fingerprint = Fingerprint(keyfile)
            };
    }

    /// <summary>
    /// Only the size is checked; any content up to the limit is accepted, including an empty array.
    /// </summary>
    public static CoreEnvelope<string> ValidateKeyfile(byte[] keyfile)
    {
        return keyfile.Length > MaximumKeyfileBytes
            ? Failure<string>("The keyfile exceeds the 10 MiB limit.")
            : new CoreEnvelope<string>
            {
                Ok = true,
                Fingerprint = Fingerprint(keyfile)
            };
    }

    /// <summary>
    /// Locks and discards unsaved changes, and ignores the outcome.
    /// </summary>
    public static void LockSession(ulong sessionId)
    {
        TryLockSession(sessionId, discardChanges: true);
    }

    /// <summary>
    /// Locks one session. When changes are kept, the summary is read first and returned after the
    /// lock so the caller sees the final state; when they are discarded, the returned envelope has
    /// no summary.
    /// </summary>
    public static CoreEnvelope<SessionSummary> TryLockSession(ulong sessionId, bool discardChanges)
    {
        return WithSession(sessionId, state =>
        {
            var summary = discardChanges ? new CoreEnvelope<SessionSummary> { Ok = true }
                : GetSessionSummary(sessionId);
            // Without a summary, a keep-changes lock stops here and the session stays open.
            if (!discardChanges && (!summary.Ok || summary.Summary is null))
            {
                return summary;
            }
            var result = Call("vault.lock", new
            {
                sessionHandle = state.Handle,
                discardChanges
            });
            if (!result.Ok)
            {
                // A failed discard-lock falls back to locking every native session. If that works,
                // all managed sessions are disposed, because their handles are no longer valid.
                if (discardChanges)
                {
                    if (Call("system.lockAll", new { }).Ok)
                    {
                        lock (SessionGate)
                        {
                            foreach (var value in Sessions.Values) value.Dispose();
                            Sessions.Clear();
                        }
                        return new CoreEnvelope<SessionSummary> { Ok = true };
                    }
                }
                return Failure<SessionSummary>(result.Error);
            }
            // The entry is removed under the lock before its secrets are wiped, so a later lookup
            // cannot find a disposed state.
            lock (SessionGate)
            {
                Sessions.Remove(sessionId);
            }
            state.Dispose();
            return summary;
        });
    }

    /// <summary>
    /// Shared by rekey, keyfile replacement and re-encryption. The current keyfile comes from the
    /// session, so callers supply only the current password.
    /// </summary>
    static CoreEnvelope<SessionSummary> RewrapCredentials(
        ulong sessionId,
        string currentPassword,
        string newPassword,
        byte[]? newKeyfile)
    {
        return WithSession(sessionId, state =>
        {
            var result = Call("vault.rewrapCredentials", new
            {
                sessionHandle = state.Handle,
                currentPassword,
                currentKeyfileBase64 = state.CurrentKeyfile is null
                    ? null : Convert.ToBase64String(state.CurrentKeyfile),
                newPassword,
                newKeyfileBase64 = newKeyfile is null ? null : Convert.ToBase64String(newKeyfile)
            });
            if (!result.Ok)
            {
                return Failure<SessionSummary>(result.Error);
            }
            // The stored keyfile changes only after native success, so a failed rewrap leaves the
            // session using its old credentials.
            state.ReplaceKeyfile(newKeyfile);
            state.Security = null;
            return SuccessSummary(state, result.Result.GetProperty("summary"));
        });
    }

    /// <summary>
    /// Runs one import format through import.apply. keepFolderStructure stays null for formats that
    /// do not use it, and the added folder count is the length of addedFolderIds.
    /// </summary>
    static CoreEnvelope<ImportSummary> Import(
        ulong sessionId,
        string format,
        byte[] source,
        string? password,
        byte[]? keyfile,
        bool? keepFolderStructure = null)
    {
        try
        {
            // The try/finally wraps the session call so the source bytes are wiped even when the
            // session is missing or an exception occurs.
            return WithSession(sessionId, state =>
            {
                var result = Call("import.apply", new
                {
                    sessionHandle = state.Handle,
                    format,
                    sourceBase64 = Convert.ToBase64String(source),
                    password,
                    keyfileBase64 = keyfile is null ? null : Convert.ToBase64String(keyfile),
                    keepFolderStructure,
                    disclosure = "userVisible"
                });
                if (!result.Ok)
                {
                    return Failure<ImportSummary>(result.Error);
                }
                state.Security = null;
                var stats = result.Result.GetProperty("stats");
                return new CoreEnvelope<ImportSummary>
                {
                    Ok = true,
                    Import = new ImportSummary(
                        Int32(stats, "imported"),
                        result.Result.GetProperty("addedFolderIds").GetArrayLength(),
                        Int32(stats, "skipped"),
                        Int32(stats, "duplicates"),
                        Int32(stats, "conflicts"),
                        Int32(stats, "totalRows"))
                };
            });
        }
        finally
        {
            // Non-KeePass sources are arrays built inside this class and are always wiped. A
            // KeePass array belongs to the caller and is left unchanged.
            if (format != "keepass-kdbx") CryptographicOperations.ZeroMemory(source);
        }
    }

    /// <summary>
    /// Common path for edits: it runs the native call for the session and turns its result into a
    /// summary.
    /// </summary>
    static CoreEnvelope<SessionSummary> Mutation(
        ulong sessionId,
        Func<SessionState, NativeCall> operation)
    {
        return WithSession(sessionId, state => MutationForState(sessionId, state, operation(state)));
    }

    /// <summary>
    /// Expects a successful result to contain a summary property. Success clears the cached
    /// security analysis, since any edit can change passwords or items.
    /// </summary>
    static CoreEnvelope<SessionSummary> MutationForState(
        ulong sessionId,
        SessionState state,
        NativeCall response)
    {
        if (!response.Ok)
        {
            return Failure<SessionSummary>(response.Error);
        }
        state.Security = null;
        return SuccessSummary(state, response.Result.GetProperty("summary"));
    }

    /// <summary>
    /// Each session-bound call goes through here. The lock covers only the lookup; the operation
    /// runs outside it, and any exception it throws is returned as a friendly failure message.
    /// </summary>
    static CoreEnvelope<T> WithSession<T>(ulong sessionId, Func<SessionState, CoreEnvelope<T>> operation)
    {
        try
        {
            SessionState? state;
            lock (SessionGate)
            {
                Sessions.TryGetValue(sessionId, out state);
            }
            return state is null
                ? Failure<T>("The vault session is locked or unavailable.")
                : operation(state);
        }
        catch (Exception error)
        {
            return Failure<T>(FriendlyFailure(error));
        }
    }

    /// <summary>
    /// Shared by ItemDetail and UpdateItem. The result contains the full item, secrets included.
    /// </summary>
    static NativeCall RevealItem(SessionState state, string itemId) => Call("item.reveal", new
    {
        sessionHandle = state.Handle,
        itemId,
        disclosure = "userVisible"
    });

    static NativeCall Organization(SessionState state) => Call("organization.list", new
    {
        sessionHandle = state.Handle
    });

    /// <summary>
    /// A call with compromised-password counts always goes to native code and is not cached,
    /// because its result depends on that input. Without counts, the cached result is reused until
    /// a mutation clears it.
    /// </summary>
    static NativeCall SecurityAnalysis(
        SessionState state,
        IReadOnlyDictionary<string, int>? compromisedPasswords = null)
    {
        // An empty dictionary counts as no context, so it can use and fill the cache.
        var hasCompromiseContext = compromisedPasswords is { Count: > 0 };
        if (!hasCompromiseContext && state.Security is { } cached)
        {
            return new NativeCall(true, cached, null);
        }
        var response = hasCompromiseContext
            ? Call("security.analyze", new
            {
                sessionHandle = state.Handle,
                compromisedPasswords,
                disclosure = "userVisible"
            })
            : Call("security.analyze", new
            {
                sessionHandle = state.Handle,
                disclosure = "userVisible"
            });
        if (response.Ok && !hasCompromiseContext)
        {
            // Call has already cloned the result, so it stays valid after the response document is
            // disposed.
            state.Security = response.Result;
        }
        return response;
    }

    /// <summary>
    /// Ids grow by one under SessionGate. If the counter wraps to 0, that value is skipped so 0 is
    /// never issued.
    /// </summary>
    static SessionState RegisterSession(string handle, string vaultId, byte[]? keyfile)
    {
        lock (SessionGate)
        {
            var sessionId = nextSessionId++;
            if (sessionId == 0)
            {
                sessionId = nextSessionId++;
            }
            var state = new SessionState(sessionId, handle, vaultId, keyfile);
            Sessions.Add(sessionId, state);
            return state;
        }
    }

    /// <summary>
    /// Builds the summary returned to callers. The keyfile flag comes from the managed session
    /// rather than from native data; the fifth argument is always 0.
    /// </summary>
    static CoreEnvelope<SessionSummary> SuccessSummary(SessionState state, JsonElement summary) =>
        new()
        {
            Ok = true,
            Summary = new SessionSummary(
                state.SessionId,
                String(summary, "vaultId") ?? state.VaultId,
                Int32(summary, "itemCount"),
                Int32(summary, "folderCount"),
                0,
                Boolean(summary, "dirty"),
                state.CurrentKeyfile is not null)
        };

    /// <summary>
    /// A blank or whitespace-only native message is replaced by a generic one, so callers always
    /// get readable text.
    /// </summary>
    static CoreEnvelope<T> Failure<T>(string error) => new()
    {
        Ok = false,
        Error = string.IsNullOrWhiteSpace(error) ? "The native operation failed." : error
    };

    /// <summary>
    /// Raw outcome of one native request. Result is meaningful only when Ok is true and is then a
    /// clone that outlives the parsed document.
    /// </summary>
    readonly record struct NativeCall(bool Ok, JsonElement Result, string? Error);

    /// <summary>
    /// Sends one request and validates the reply. The envelope carries the protocol version, a
    /// fresh request id, the operation name and the payload. The reply must echo the same version
    /// and id, and then contains either an error with a message or a result.
    /// </summary>
    static NativeCall Call(string operation, object? payload)
    {
        // The "N" format gives 32 hex digits without hyphens. The reply must echo the id exactly.
        var requestId = Guid.NewGuid().ToString("N");
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocolVersion = ProtocolVersion,
            requestId,
            operation,
            payload
        }, JsonOptions);
        var pointer = IntPtr.Zero;
        string document;
        try
        {
            pointer = passary_native_request_json(envelope, (nuint)envelope.Length);
            if (pointer == IntPtr.Zero)
            {
                return new NativeCall(false, default, "The native bridge returned no response.");
            }
            // The text is copied into a managed string before the native buffer is freed in the
            // finally block.
            document = Marshal.PtrToStringUTF8(pointer)
                ?? throw new InvalidOperationException("The native bridge response is invalid.");
        }
        finally
        {
            // The envelope may contain passwords, keyfiles or item secrets, so it is wiped as soon
            // as the native call returns or fails.
            CryptographicOperations.ZeroMemory(envelope);
            if (pointer != IntPtr.Zero) passary_native_string_free(pointer);
        }

        using var response = JsonDocument.Parse(document);
        var root = response.RootElement;
        // A missing protocolVersion reads as 0 and fails this check.
        if (UInt32(root, "protocolVersion") != ProtocolVersion
            || String(root, "requestId") != requestId)
        {
            return new NativeCall(false, default, "The native bridge response did not match the request.");
        }
        if (root.TryGetProperty("error", out var error))
        {
            return new NativeCall(false, default, String(error, "message") ?? "The native operation failed.");
        }
        // Clone detaches the result from the response document, which is disposed when this method
        // returns.
        return !root.TryGetProperty("result", out var payloadValue)
            ? new NativeCall(false, default, "The native bridge response has no result.")
            : new NativeCall(true, payloadValue.Clone(), null);
    }

    /// <summary>
    /// Starts a new item with only a name and type. Everything else is added by ApplyItemEdit with
    /// isNew set, so no existing ids are reused.
    /// </summary>
    static JsonObject NewItem(ItemEditInput input)
    {
        var item = new JsonObject
        {
            ["name"] = input.Name,
            ["type"] = "login"
        };
        ApplyItemEdit(item, input, isNew: true);
        return item;
    }

    /// <summary>
    /// Writes editor input into an item. Structured URL, custom field and TOTP lists take
    /// precedence over the older line-based inputs. Existing entries are reused only on updates, so
    /// their ids and extra properties survive.
    /// </summary>
    static void ApplyItemEdit(JsonObject item, ItemEditInput input, bool isNew)
    {
        // The type-specific section is rebuilt later by ApplyTypeFields from this type.
        item["name"] = input.Name.Trim();
        item["type"] = input.Type;
        // A null value removes the property, so an empty optional field is not stored.
        SetOptionalString(item, "username", input.Username);
        SetOptionalString(item, "password", input.Password);
        SetOptionalString(item, "notes", input.Notes);
        SetOptionalString(item, "expiresAt", input.ExpiresAt);
        SetOptionalString(item, "reminderAt", input.ReminderAt);
        item["tags"] = new JsonArray(input.Tags.Select(value => (JsonNode)value).ToArray());
        // An empty list removes the property instead of storing an empty array.
        if (input.RelatedItemIds.Length == 0)
        {
            item.Remove("relatedItemIds");
        }
        else
        {
            item["relatedItemIds"] = new JsonArray(
                input.RelatedItemIds.Select(value => (JsonNode)value).ToArray());
        }
        item["folderId"] = input.FolderId;
        item["favorite"] = input.Favorite;
        if (input.Urls is not null)
        {
            // Structured URLs are matched to existing entries by id. A new item passes no existing
            // array, so every entry is new.
            var urls = BuildStructuredUrls(input.Urls, isNew ? null : item["urls"] as JsonArray);
            if (urls.Count == 0)
            {
                // With no URLs, the primary url is set to an empty string and subdomain matching
                // is turned off, so no match rule stays behind.
                item["url"] = "";
                item["matchSubdomains"] = false;
                item.Remove("urls");
            }
            else
            {
                item["urls"] = urls;
                // The first structured entry also becomes the item's primary url.
                item["url"] = urls[0]!["url"]!.GetValue<string>();
            }
        }
        else
        {
            // Line-based path: a primary URL plus "mode | url" lines for the others, with existing
            // entries reused by position.
            var url = input.Url?.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                item["url"] = "";
                item["matchSubdomains"] = false;
                item.Remove("urls");
            }
            else
            {
                item["url"] = url;
                item["urls"] = BuildUrls(
                    url,
                    input.PrimaryUrlMatchMode,
                    input.AdditionalUrlLines,
                    isNew ? null : item["urls"] as JsonArray);
            }
        }
        if (input.CustomFields is not null)
        {
            var builtCustomFields = BuildStructuredCustomFields(
                input.CustomFields,
                isNew ? null : item["customFields"] as JsonArray);
            if (builtCustomFields.Count == 0)
            {
                item.Remove("customFields");
            }
            else
            {
                item["customFields"] = builtCustomFields;
            }
        }
        else
        {
            // The line-based builder runs even for an empty list, and the empty result is then
            // removed.
            item["customFields"] = BuildCustomFields(
                input.CustomFieldLines,
                isNew ? null : item["customFields"] as JsonArray);
            if (input.CustomFieldLines.Length == 0)
            {
                item.Remove("customFields");
            }
        }
        // Runs after the common fields, because it removes and rebuilds every type-specific
        // section.
        ApplyTypeFields(item, input.Type, input.TypeFieldLines);
        // TOTP precedence: structured configurations replace everything; otherwise ClearTotp
        // removes both properties; otherwise a URI or extra lines rebuild the list; otherwise the
        // stored TOTP data stays as it is.
        if (input.TotpConfigs is not null)
        {
            var totps = BuildStructuredTotps(input.TotpConfigs);
            if (totps.Count == 0)
            {
                item.Remove("totp");
                item.Remove("totps");
            }
            else
            {
                // totp mirrors the first entry of totps. It is a deep copy, because a JSON node
                // can belong to only one parent.
                item["totp"] = totps[0]!.DeepClone();
                item["totps"] = totps;
            }
            return;
        }
        if (input.ClearTotp)
        {
            item.Remove("totp");
            item.Remove("totps");
            return;
        }
        // Without a new URI, the existing first entry stays primary and the extra lines replace
        // the other entries.
        if (!string.IsNullOrWhiteSpace(input.TotpUri) || input.AdditionalTotpLines.Length > 0)
        {
            JsonObject? primary = null;
            if (!string.IsNullOrWhiteSpace(input.TotpUri))
            {
                primary = ParseTotpUri(input.TotpUri);
            }
            else if (item["totps"] is JsonArray existing
                && existing.Count > 0
                && existing[0] is JsonObject firstExisting)
            {
                primary = firstExisting.DeepClone().AsObject();
            }
            else if (item["totp"] is JsonObject existingPrimary)
            {
                primary = existingPrimary.DeepClone().AsObject();
            }
            // When there is no primary at all, the extra lines are ignored and no TOTP is stored.
            if (primary is not null)
            {
                var totps = new JsonArray(primary.DeepClone());
                foreach (var line in input.AdditionalTotpLines)
                {
                    totps.Add(ParseTotpUri(line));
                }
                item["totp"] = primary;
                item["totps"] = totps;
            }
        }
    }

    /// <summary>
    /// Reuses existing URL entries by position: the primary takes entry 0 and additional line i
    /// takes entry i + 1. For example, with three stored entries and one additional line, the first
    /// two keep their ids and the third is dropped.
    /// </summary>
    static JsonArray BuildUrls(
        string primaryUrl,
        string primaryMatchMode,
        string[] additionalLines,
        JsonArray? existing)
    {
        var result = new JsonArray();
        var existingObjects = (existing?.OfType<JsonObject>()
            .Select(value => value.DeepClone().AsObject())
            .ToArray()) ?? [];
        var primary = existingObjects.FirstOrDefault() ?? new JsonObject();
        // An entry that already has an id keeps it; a new one gets a fresh GUID.
        primary["id"] = primary["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
        // The url must be set before ApplyUrlMode, because the advanced modes copy it into
        // advancedPattern.
        primary["url"] = primaryUrl;
        ApplyUrlMode(primary, primaryMatchMode);
        result.Add(primary);
        for (var index = 0; index < additionalLines.Length; index++)
        {
            var parsed = ParseUrlLine(additionalLines[index]);
            var url = parsed.Url;
            var mode = parsed.Mode;
            var value = index + 1 < existingObjects.Length ? existingObjects[index + 1] : new JsonObject();
            value["id"] = value["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
            value["url"] = url;
            ApplyUrlMode(value, mode);
            result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Matches entries to existing ones by id rather than position, so reordering keeps ids and
    /// extra properties. Entries with a blank URL are dropped, and the output follows the input
    /// order.
    /// </summary>
    static JsonArray BuildStructuredUrls(
        IEnumerable<VaultUrlEditorItem> inputs,
        JsonArray? existing)
    {
        var result = new JsonArray();
        // Only existing entries whose id is a JSON value can be matched. Duplicate ids among them
        // make ToDictionary throw.
        var existingByID = (existing?.OfType<JsonObject>()
            .Where(value => value["id"] is JsonValue)
            .Select(value => value.DeepClone().AsObject())
            .ToDictionary(value => value["id"]!.GetValue<string>(), StringComparer.Ordinal))
            ?? new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var input in inputs.Where(value => !string.IsNullOrWhiteSpace(value.Url)))
        {
            var value = existingByID.TryGetValue(input.Id, out var existingValue)
                ? existingValue : new JsonObject();
            value["id"] = input.Id;
            value["url"] = input.Url.Trim();
            ApplyStructuredUrlMode(value, input);
            result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// An advanced entry keeps its own pattern, falling back to its URL when the pattern is blank.
    /// The other modes go through ApplyUrlMode.
    /// </summary>
    static void ApplyStructuredUrlMode(JsonObject value, VaultUrlEditorItem input)
    {
        if (input.MatchMode.Equals("advanced", StringComparison.Ordinal))
        {
            var advancedType = input.AdvancedMatchType switch
            {
                "exact-url" => "exact-url",
                "url-prefix" => "url-prefix",
                _ => throw new InvalidOperationException("An advanced website matching type is invalid.")
            };
            var pattern = string.IsNullOrWhiteSpace(input.AdvancedPattern)
                ? input.Url.Trim()
                : input.AdvancedPattern.Trim();
            value["matchMode"] = "advanced";
            value["advancedMatchType"] = advancedType;
            value["advancedPattern"] = pattern;
        }
        else
        {
            ApplyUrlMode(value, input.MatchMode);
        }
    }

    /// <summary>
    /// Splits "mode | url" at the first bar. A line without a bar is entirely URL and gets
    /// exact-host.
    /// </summary>
    static (string Url, string Mode) ParseUrlLine(string line)
    {
        var separator = line.IndexOf('|');
        var mode = separator >= 0 ? line[..separator].Trim() : "exact-host";
        var url = separator >= 0 ? line[(separator + 1)..].Trim() : line.Trim();
        return url.Length == 0
            ? throw new InvalidOperationException("An additional website URL is empty.")
            : (url, mode);
    }

    /// <summary>
    /// Turns user wording into the stored mode. For example, "Prefix" lowercases to "prefix" and
    /// becomes url-prefix, which is stored as an advanced rule whose pattern is the entry's URL.
    /// Canonical names pass through unchanged, and anything else throws.
    /// </summary>
    static void ApplyUrlMode(JsonObject value, string mode)
    {
        var canonicalMode = mode.Trim().ToLowerInvariant() switch
        {
            "exact" or "exact host" => "exact-host",
            "domain" or "base domain" => "base-domain",
            "subdomains" or "host and subdomains" => "host-and-subdomains",
            "exact url" => "exact-url",
            "url prefix" or "prefix" => "url-prefix",
            var other => other
        };
        // Old advanced settings are cleared first, so switching from an advanced mode to a host
        // mode leaves no stale pattern.
        value.Remove("advancedMatchType");
        value.Remove("advancedPattern");
        if (canonicalMode is "exact-url" or "url-prefix")
        {
            value["matchMode"] = "advanced";
            value["advancedMatchType"] = canonicalMode;
            value["advancedPattern"] = value["url"]?.GetValue<string>() ?? "";
            return;
        }
        if (canonicalMode is not ("exact-host" or "base-domain" or "host-and-subdomains"))
        {
            throw new InvalidOperationException("A website match mode is invalid.");
        }
        value["matchMode"] = canonicalMode;
    }

    /// <summary>
    /// Parses "type | Label = Value" lines. Without a bar the type is visible, and a type of
    /// autofill(name) also gives the autofill name; for example, "autofill(email) | Email = x"
    /// gives label Email, value x and autofillName email. Existing entries are reused by position.
    /// </summary>
    static JsonArray BuildCustomFields(string[] lines, JsonArray? existing)
    {
        var result = new JsonArray();
        var existingObjects = (existing?.OfType<JsonObject>()
            .Select(value => value.DeepClone().AsObject()).ToArray()) ?? [];
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var separator = line.IndexOf('|');
            var type = separator >= 0 ? line[..separator].Trim() : "visible";
            var remainder = separator >= 0 ? line[(separator + 1)..].Trim() : line.Trim();
            // Splits at the first '=', so the value may itself contain '='.
            var equals = remainder.IndexOf('=');
            if (equals < 0)
            {
                throw new InvalidOperationException("Custom fields use “Label = Value” format.");
            }
            var label = remainder[..equals].Trim();
            var value = remainder[(equals + 1)..].Trim();
            if (label.Length == 0)
            {
                throw new InvalidOperationException("A custom field label is empty.");
            }
            // The type check ignores case, but autofillName keeps the original casing from inside
            // the parentheses.
            var normalizedType = type.ToLowerInvariant();
            string? autofillName = null;
            if (normalizedType.StartsWith("autofill", StringComparison.Ordinal))
            {
                var start = type.IndexOf('(');
                var end = type.LastIndexOf(')');
                if (start >= 0 && end > start) autofillName = type[(start + 1)..end].Trim();
                normalizedType = "autofill";
            }
            if (normalizedType is not ("visible" or "concealed" or "autofill"))
            {
                throw new InvalidOperationException("A custom field type is invalid.");
            }
            // Line i reuses stored field i, keeping its id; lines beyond the stored count get new
            // ids.
            var field = index < existingObjects.Length ? existingObjects[index] : new JsonObject();
            field["id"] = field["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
            field["label"] = label;
            field["value"] = value;
            field["type"] = normalizedType;
            if (normalizedType == "autofill")
            {
                field["autofillName"] = autofillName ?? "";
            }
            else
            {
                field.Remove("autofillName");
            }
            result.Add(field);
        }
        return result;
    }

    /// <summary>
    /// Matches custom fields by id like the structured URLs. The type must be an exact lowercase
    /// name, the label is trimmed and the value is stored as typed.
    /// </summary>
    static JsonArray BuildStructuredCustomFields(
        IEnumerable<VaultCustomFieldEditorItem> inputs, JsonArray? existing)
    {
        var result = new JsonArray();
        var existingByID = (existing?.OfType<JsonObject>()
            .Where(value => value["id"] is JsonValue)
            .Select(value => value.DeepClone().AsObject())
            .ToDictionary(value => value["id"]!.GetValue<string>(), StringComparer.Ordinal))
            ?? new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var input in inputs)
        {
            var type = input.Type switch
            {
                "visible" => "visible",
                "concealed" => "concealed",
                "autofill" => "autofill",
                _ => throw new InvalidOperationException("A custom field type is invalid.")
            };
            var field = existingByID.TryGetValue(input.Id, out var existingField)
                ? existingField : new JsonObject();
            field["id"] = input.Id; field["label"] = input.Label.Trim();
            field["value"] = input.Value; field["type"] = type;
            if (type == "autofill" && !string.IsNullOrWhiteSpace(input.AutofillName))
            {
                field["autofillName"] = input.AutofillName.Trim();
            }
            else
            {
                field.Remove("autofillName");
            }
            result.Add(field);
        }
        return result;
    }

    /// <summary>
    /// Validates and builds fresh TOTP objects. Unlike URLs and custom fields, no stored properties
    /// are merged in, so only the listed properties remain.
    /// </summary>
    static JsonArray BuildStructuredTotps(IEnumerable<VaultTotpEditorItem> inputs)
    {
        var result = new JsonArray();
        foreach (var input in inputs)
        {
            // Normalized first, so a secret entered with spaces or hyphens is stored in compact
            // uppercase form.
            var secret = NormalizeTotpSecret(input.Secret);
            var algorithm = input.Algorithm.ToUpperInvariant() switch
            {
                "SHA1" => "SHA1",
                "SHA256" => "SHA256",
                "SHA512" => "SHA512",
                _ => throw new InvalidOperationException("A TOTP algorithm is invalid.")
            };
            if (input.Digits is not (6 or 8))
            {
                throw new InvalidOperationException("TOTP digits must be 6 or 8.");
            }
            if (input.Period is not (30 or 60))
            {
                throw new InvalidOperationException("The TOTP period must be 30 or 60 seconds.");
            }
            var totp = new JsonObject
            {
                ["id"] = input.Id, ["secret"] = secret, ["algorithm"] = algorithm,
                ["digits"] = input.Digits, ["period"] = input.Period
            };
            SetOptionalString(totp, "label",
                string.IsNullOrWhiteSpace(input.Label) ? null : input.Label.Trim());
            SetOptionalString(totp, "issuer",
                string.IsNullOrWhiteSpace(input.Issuer) ? null : input.Issuer.Trim());
            SetOptionalString(totp, "accountName",
                string.IsNullOrWhiteSpace(input.AccountName) ? null : input.AccountName.Trim());
            result.Add(totp);
        }
        return result;
    }

    /// <summary>
    /// Removes hyphens and spaces and uppercases; for example, "abcd-efgh" becomes "ABCDEFGH". Only
    /// Base32 letters, the digits 2 to 7 and '=' padding are allowed, and an empty result throws.
    /// </summary>
    static string NormalizeTotpSecret(string value)
    {
        var secret = value.Trim()
            .Replace("-", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .ToUpperInvariant();
        return secret.Length == 0 || secret.Any(character =>
            character is not (>= 'A' and <= 'Z' or >= '2' and <= '7' or '='))
            ? throw new InvalidOperationException("The TOTP Base32 secret is invalid.")
            : secret;
    }

    /// <summary>
    /// Rebuilds the type-specific section from "Field = Value" lines. Sections for every type are
    /// removed first, so a changed type leaves no stale data. A type without a section, or an empty
    /// list, ends with no section at all.
    /// </summary>
    static void ApplyTypeFields(JsonObject item, string type, string[] lines)
    {
        // The stored generic keys, so a label the details show for one maps back to that key.
        var storedKeys = (item["data"] as JsonObject)?.Select(property => property.Key).ToArray() ?? [];
        // The key list is read before this removal; afterwards the generic data section no longer
        // exists.
        foreach (var field in new[] { "paymentCard", "identity", "softwareLicense", "apiCredential", "sshKey", "wifi", "data" })
        {
            item.Remove(field);
        }
        var itemType = type switch
        {
            "payment-card" => "paymentCard",
            "identity" => "identity",
            "software-license" => "softwareLicense",
            "api-credential" => "apiCredential",
            "ssh-key" => "sshKey",
            "wifi" => "wifi",
            "generic" => "data",
            _ => null
        };
        if (itemType is null || lines.Length == 0)
        {
            return;
        }
        var fields = new JsonObject();
        foreach (var line in lines)
        {
            var separator = line.IndexOf('=');
            if (separator < 0)
            {
                throw new InvalidOperationException("Type-specific details use “Field = Value” format.");
            }
            var label = line[..separator].Trim();
            var value = line[(separator + 1)..];
            // Only the single space that usually follows '=' is removed, so other leading or
            // trailing spaces in secrets are kept.
            value = value.StartsWith(' ') ? value[1..] : value;
            var key = TypeFieldKey(type, label, storedKeys);
            if (key.Length == 0)
            {
                throw new InvalidOperationException($"“{label}” is not a supported field for this item type.");
            }
            // An ssh-key port is stored as a number; for example, "Port = 22" stores 22. Values
            // outside 0 to 65535 throw.
            if (type == "ssh-key" && key == "port")
            {
                if (!int.TryParse(value.Trim(), out var port) || port < 0 || port > 65_535)
                {
                    throw new InvalidOperationException("SSH port must be between 0 and 65535.");
                }
                fields[key] = port;
            }
            else if (type == "wifi" && key == "hidden")
            {
                if (!bool.TryParse(value.Trim(), out var hidden))
                {
                    throw new InvalidOperationException("Wi-Fi hidden must be true or false.");
                }
                fields[key] = hidden;
            }
            else if (type == "wifi" && key == "security")
            {
                // Accepted in any case and stored in canonical form; for example, "wpa2" is stored
                // as WPA2.
                var security = value.Trim().ToLowerInvariant() switch
                {
                    "open" => "open", "wep" => "WEP", "wpa" => "WPA",
                    "wpa2" => "WPA2", "wpa3" => "WPA3", "enterprise" => "enterprise",
                    _ => throw new InvalidOperationException("Wi-Fi security must be open, WEP, WPA, WPA2, WPA3, or enterprise.")
                };
                fields[key] = security;
            }
            else
            {
                fields[key] = value;
            }
        }
        item[itemType] = fields;
    }

    /// <summary>
    /// Labels are compared without punctuation or case. For example, "Card holder name" maps to
    /// cardholderName. The generic type takes the stored key whose shown label this is, else the
    /// label as its own key, and an unknown label returns an empty string.
    /// </summary>
    static string TypeFieldKey(string type, string label, string[] storedKeys)
    {
        // Keeps only letters and digits and lowercases. Candidate keys are compacted the same way
        // and compared ignoring case.
        var compact = new string(label.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        var fieldKeys = type switch
        {
            "payment-card" => new[] { "cardholderName", "brand", "number", "expiryMonth", "expiryYear", "securityCode", "pin" },
            "identity" => new[] { "title", "firstName", "middleName", "lastName", "company", "email", "phone", "address1", "address2", "address3", "city", "state", "postalCode", "country", "socialSecurityNumber", "passportNumber", "licenseNumber" },
            "software-license" => new[] { "product", "version", "licenseKey", "licensedTo", "purchaseDate", "orderNumber", "downloadUrl" },
            "api-credential" => new[] { "service", "apiKey", "secret", "endpoint", "environment" },
            "ssh-key" => new[] { "username", "hostname", "port", "privateKey", "publicKey", "passphrase", "fingerprint" },
            "wifi" => new[] { "ssid", "password", "security", "hidden" },
            "generic" => new[] { storedKeys.FirstOrDefault(key => FriendlyFieldName(key) == label) ?? label.Trim() },
            _ => Array.Empty<string>()
        };
        return fieldKeys.FirstOrDefault(candidate =>
            new string(candidate.Where(char.IsLetterOrDigit).ToArray())
                .Equals(compact, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    static JsonObject ParseTotpUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals("otpauth", StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals("totp", StringComparison.OrdinalIgnoreCase))
        {
            var secret = value.Trim()
                .Replace("-", "", StringComparison.Ordinal)
                .Replace(" ", "", StringComparison.Ordinal)
                .ToUpperInvariant();
            if (secret.Length == 0 || secret.Any(character =>
                character is not (>= 'A' and <= 'Z' or >= '2' and <= '7' or '=')))
            {
                throw new InvalidOperationException("The TOTP URI or Base32 secret is invalid.");
            }
            return new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["label"] = "One-time password",
                ["secret"] = secret,
                ["algorithm"] = "SHA1",
                ["digits"] = 6,
                ["period"] = 30
            };
        }
        // Query keys ignore case and are unescaped. A repeated key makes ToDictionary throw.
        var query = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .ToDictionary(
                part => Uri.UnescapeDataString(part[0]),
                part => Uri.UnescapeDataString(part.Length > 1 ? part[1] : ""),
                StringComparer.OrdinalIgnoreCase);
        // The URI secret is required but is not validated as Base32 here; BuildStructuredTotps and
        // DecodeBase32 do that later.
        if (!query.TryGetValue("secret", out var secretValue) || string.IsNullOrWhiteSpace(secretValue))
        {
            throw new InvalidOperationException("The TOTP URI has no secret.");
        }
        var path = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        var totp = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["label"] = path,
            ["secret"] = secretValue,
            ["algorithm"] = query.GetValueOrDefault("algorithm", "SHA1").ToUpperInvariant(),
            ["digits"] = int.TryParse(query.GetValueOrDefault("digits"), out var digits) ? digits : 6,
            ["period"] = int.TryParse(query.GetValueOrDefault("period"), out var period) ? period : 30
        };
        if (query.TryGetValue("issuer", out var issuer))
        {
            totp["issuer"] = issuer;
        }
        // The account name is the text after the first colon of the label path; for example,
        // "Issuer:account" gives "account". A path without a colon is used whole.
        var accountName = path.Contains(':', StringComparison.Ordinal)
            ? path[(path.IndexOf(':') + 1)..] : path;
        if (!string.IsNullOrWhiteSpace(accountName))
        {
            totp["accountName"] = accountName;
        }
        return totp;
    }

    /// <summary>
    /// Converts a pasted URI or secret into an editor item at position 0, reusing ParseTotpUri's
    /// defaults.
    /// </summary>
    internal static VaultTotpEditorItem ParseTotpEditorInput(string value)
    {
        var totp = ParseTotpUri(value);
        return new VaultTotpEditorItem(
            totp["id"]?.GetValue<string>(), totp["secret"]?.GetValue<string>() ?? "",
            totp["issuer"]?.GetValue<string>(), totp["accountName"]?.GetValue<string>(),
            totp["label"]?.GetValue<string>(), totp["algorithm"]?.GetValue<string>() ?? "SHA1",
            totp["digits"]?.GetValue<int>() ?? 6, totp["period"]?.GetValue<int>() ?? 30, 0);
    }

    /// <summary>
    /// Validates one editor item through BuildStructuredTotps, which throws on bad input, and
    /// returns the normalized values while keeping the original position.
    /// </summary>
    internal static VaultTotpEditorItem NormalizeTotpEditorItem(VaultTotpEditorItem input)
    {
        var totp = BuildStructuredTotps([input])[0]!.AsObject();
        return new VaultTotpEditorItem(
            totp["id"]?.GetValue<string>(), totp["secret"]?.GetValue<string>() ?? "",
            totp["issuer"]?.GetValue<string>(), totp["accountName"]?.GetValue<string>(),
            totp["label"]?.GetValue<string>(), totp["algorithm"]?.GetValue<string>() ?? "SHA1",
            totp["digits"]?.GetValue<int>() ?? 6,
            totp["period"]?.GetValue<int>() ?? 30, input.Position);
    }

    /// <summary>
    /// The current code of a TOTP configuration that is not saved yet, computed here as RFC 6238
    /// does: HMAC of the 30 or 60 second step count, dynamically truncated to the digits.
    /// </summary>
    internal static string GenerateTotpPreview(VaultTotpEditorItem input)
    {
        var key = DecodeBase32(input.Secret);
        // The step count becomes an 8-byte big-endian counter, which is why the bytes are reversed
        // on little-endian machines.
        var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / input.Period);
        if (BitConverter.IsLittleEndian) Array.Reverse(step);
        // Algorithms other than SHA256 and SHA512 fall back to SHA1.
        var hash = input.Algorithm.ToUpperInvariant() switch
        {
            "SHA256" => HMACSHA256.HashData(key, step),
            "SHA512" => HMACSHA512.HashData(key, step),
            _ => HMACSHA1.HashData(key, step)
        };
        // The decoded key is wiped as soon as the HMAC is computed.
        CryptographicOperations.ZeroMemory(key);
        // The low four bits of the last byte pick an offset of 0 to 15. The top bit of the first
        // selected byte is masked, so the 31-bit value is never negative.
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // For 6 digits the value is taken modulo 1,000,000 and zero-padded, so 42 shows as 000042.
        return (value % (int)Math.Pow(10, input.Digits)).ToString(new string('0', input.Digits));
    }

    /// <summary>
    /// Decodes 5 bits per character after normalization and removal of trailing padding. For
    /// example, 8 characters give 40 bits, which is 5 bytes; leftover bits that do not fill a byte
    /// are dropped.
    /// </summary>
    static byte[] DecodeBase32(string value)
    {
        var secret = NormalizeTotpSecret(value).TrimEnd('=');
        // The capacity rounds the bit count up to whole bytes.
        var output = new List<byte>((secret.Length * 5 + 7) / 8);
        var buffer = 0;
        var bits = 0;
        foreach (var character in secret)
        {
            var quintet = character is >= 'A' and <= 'Z'
                ? character - 'A'
                : character - '2' + 26;
            buffer = (buffer << 5) | quintet;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)((buffer >> bits) & 0xff));
                // Only the bits not yet output are kept, so the buffer never grows past 12 bits.
                buffer &= bits == 0 ? 0 : (1 << bits) - 1;
            }
        }
        // A single character holds only 5 bits and yields no byte, so it is rejected as too short.
        return output.Count == 0
            ? throw new InvalidOperationException("The TOTP Base32 secret is too short.")
            : output.ToArray();
    }

    static void SetOptionalString(JsonObject item, string property, string? value)
    {
        if (value is null) item.Remove(property);
        else item[property] = value;
    }

    /// <summary>
    /// Maps one list entry. The collection preview is read from a default element when it is
    /// missing, which makes every preview reader return null, false or 0 instead of throwing.
    /// </summary>
    static ItemSummary ItemSummary(JsonElement item)
    {
        var preview = item.TryGetProperty("collectionPreview", out var value)
            && value.ValueKind == JsonValueKind.Object ? value : default;
        var fields = preview.ValueKind == JsonValueKind.Object
            && preview.TryGetProperty("customFields", out var fieldValues)
            && fieldValues.ValueKind == JsonValueKind.Array
            ? fieldValues.EnumerateArray().Select(field => new CollectionFieldPreview(
                    String(field, "label") ?? "Field",
                    String(field, "displayValue") ?? "",
                    Boolean(field, "concealed"))).ToArray()
            : [];
        var collectionPreview = new ItemCollectionPreview(
            String(preview, "noteExcerpt"),
            String(preview, "cardholderName"), String(preview, "cardBrand"),
            String(preview, "cardLastFour"), String(preview, "cardExpiryMonth"),
            String(preview, "cardExpiryYear"), String(preview, "identityName"),
            String(preview, "identityCompany"), String(preview, "identityContact"),
            String(preview, "identityLocation"), String(preview, "licenseProduct"),
            String(preview, "licenseVersion"), String(preview, "licenseLicensedTo"),
            String(preview, "licenseLastFour"), String(preview, "apiService"),
            String(preview, "apiEnvironment"), String(preview, "apiEndpoint"),
            String(preview, "apiKeyLastFour"), String(preview, "sshUsername"),
            String(preview, "sshHostname"), NullableInt32(preview, "sshPort"),
            String(preview, "sshFingerprint"), Boolean(preview, "sshHasPrivateKey"),
            String(preview, "wifiSsid"), String(preview, "wifiSecurity"),
            Boolean(preview, "wifiHidden"), fields,
            Int32(preview, "customFieldCount"));
        return new ItemSummary(
            RequiredString(item, "id"),
            RequiredString(item, "name"),
            String(item, "type") ?? "login",
            String(item, "username"),
            String(item, "primaryUrl"),
            Strings(item, "tags"),
            String(item, "folderId"),
            Boolean(item, "favorite"),
            Boolean(item, "hasPassword"),
            String(item, "passwordStrengthLabel")
                ?? (Boolean(item, "hasPassword") ? "Password saved" : "No password"),
            Int32(item, "passwordLength"),
            Boolean(item, "hasTotp"),
            String(item, "createdAt") ?? "",
            String(item, "updatedAt") ?? "",
            String(item, "lastUsedAt"),
            String(item, "expiresAt"),
            String(item, "deletedAt"),
            String(item, "purgeAfter"),
            Int32(item, "historyCount"),
            collectionPreview);
    }

    static DeviceGrantSummary DeviceGrantSummary(JsonElement device, string currentDeviceId)
    {
        var deviceId = RequiredString(device, "deviceId");
        return new DeviceGrantSummary(
            deviceId,
            RequiredString(device, "status"),
            RequiredString(device, "createdAt"),
            String(device, "revokedAt"),
            deviceId.Equals(currentDeviceId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Maps a revealed item into the editor model, producing the same line formats that
    /// ApplyItemEdit parses back. The primary URL mode and the additional "mode | url" lines come
    /// from urls, and extra TOTP entries are written as otpauth URIs.
    /// </summary>
    static ItemDetail ItemDetail(JsonElement item)
    {
        var passwordHistory = item.TryGetProperty("passwordHistory", out var historyValue)
            && historyValue.ValueKind == JsonValueKind.Array
            ? historyValue.EnumerateArray()
                .Select(entry => new PasswordHistoryItem(
                    String(entry, "password") ?? "",
                    String(entry, "changedAt") ?? ""))
                .ToArray()
            : [];
        var totp = item.TryGetProperty("totp", out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
        // The totps list is preferred; an item with only a single totp object is treated as a
        // one-entry list.
        var totpConfigs = item.TryGetProperty("totps", out var totpValues)
            && totpValues.ValueKind == JsonValueKind.Array
            ? totpValues.EnumerateArray().ToArray()
            : totp.ValueKind == JsonValueKind.Object ? [totp] : Array.Empty<JsonElement>();
        var urlConfigs = item.TryGetProperty("urls", out var urlValues)
            && urlValues.ValueKind == JsonValueKind.Array
            ? urlValues.EnumerateArray().ToArray() : [];
        var attachments = item.TryGetProperty("attachments", out var attachmentValues)
            && attachmentValues.ValueKind == JsonValueKind.Array
            ? attachmentValues.EnumerateArray().Select(value => new AttachmentSummary(
                RequiredString(value, "id"),
                RequiredString(value, "name"),
                String(value, "mimeType") ?? "application/octet-stream",
                Int64(value, "size"),
                String(value, "createdAt") ?? "")).ToArray()
            : [];
        var password = String(item, "password");
        var customFields = item.TryGetProperty("customFields", out var customFieldValues)
            && customFieldValues.ValueKind == JsonValueKind.Array
            ? customFieldValues.EnumerateArray().Select(value => new VaultCustomFieldEditorItem(
                String(value, "id"),
                String(value, "label"),
                String(value, "value"),
                String(value, "type") ?? "visible",
                String(value, "autofillName"))).ToArray()
            : [];
        return new ItemDetail(
            RequiredString(item, "id"),
            RequiredString(item, "name"),
            String(item, "type") ?? "login",
            String(item, "username"),
            password,
            PasswordStrength(password),
            String(item, "url"),
            urlConfigs.Length == 0 ? "exact-host" : UrlMode(urlConfigs[0]),
            urlConfigs.Skip(1).Select(url => $"{UrlMode(url)} | {String(url, "url")}").ToArray(),
            FormatCustomFields(item),
            FormatTypeFields(item),
            String(item, "notes"),
            Strings(item, "tags"),
            String(item, "folderId"),
            Boolean(item, "favorite"),
            Boolean(item, "hasTotp") || totp.ValueKind == JsonValueKind.Object,
            totpConfigs.Select((value, index) => new TotpSummary(
                String(value, "id"),
                String(value, "label") ?? String(value, "issuer") ?? "One-time password",
                String(value, "issuer"),
                NullableInt32(value, "digits") ?? 6,
                NullableInt32(value, "period") ?? 30,
                index == 0)).ToArray(),
            totpConfigs.Skip(1).Select(TotpUri).ToArray(),
            totp.ValueKind == JsonValueKind.Object ? NullableInt32(totp, "digits") ?? 6 : null,
            totp.ValueKind == JsonValueKind.Object ? NullableInt32(totp, "period") ?? 30 : null,
            String(item, "createdAt") ?? "",
            String(item, "updatedAt") ?? "",
            String(item, "deletedAt"),
            String(item, "expiresAt"),
            String(item, "reminderAt"),
            Strings(item, "relatedItemIds"),
            attachments,
            ItemVersions(item),
            passwordHistory.Length,
            passwordHistory,
            urlConfigs.Select((value, index) => new VaultUrlEditorItem(
                String(value, "id"),
                String(value, "url"),
                String(value, "matchMode") ?? "exact-host",
                String(value, "advancedMatchType"),
                String(value, "advancedPattern"),
                index)).ToArray(),
            totpConfigs.Select((value, index) => new VaultTotpEditorItem(
                String(value, "id"),
                String(value, "secret") ?? "",
                String(value, "issuer"),
                String(value, "accountName"),
                String(value, "label"),
                String(value, "algorithm") ?? "SHA1",
                NullableInt32(value, "digits") ?? 6,
                NullableInt32(value, "period") ?? 30,
                index)).ToArray(),
            customFields);
    }

    /// <summary>
    /// Builds version summaries, newest first by reversing the stored history. Each snapshot is
    /// compared with the current item, not with the neighbouring version, and history and updatedAt
    /// are ignored.
    /// </summary>
    static ItemVersionSummary[] ItemVersions(JsonElement current)
    {
        if (!current.TryGetProperty("history", out var history) || history.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var currentProperties = current.EnumerateObject()
            .Where(property => property.Name != "history" && property.Name != "updatedAt")
            .ToDictionary(property => property.Name, property => property.Value);
        return history.EnumerateArray().Reverse().Select(version =>
        {
            var snapshot = version.GetProperty("item");
            var snapshotProperties = snapshot.EnumerateObject()
                .Where(property => property.Name != "history" && property.Name != "updatedAt")
                .ToDictionary(property => property.Name, property => property.Value);
            // A field changes when it exists on only one side, or on both with values that are not
            // deeply equal. The names are sorted ignoring case.
            var changedFields = currentProperties.Keys.Concat(snapshotProperties.Keys)
                .Distinct(StringComparer.Ordinal)
                .Where(field =>
                {
                    var currentPresent = currentProperties.TryGetValue(field, out var currentValue);
                    var snapshotPresent = snapshotProperties.TryGetValue(field, out var snapshotValue);
                    return currentPresent != snapshotPresent ||
                           (currentPresent && snapshotPresent &&
                            !JsonElement.DeepEquals(currentValue, snapshotValue));
                })
                .OrderBy(field => field, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var differences = changedFields.Select(field =>
            {
                var currentPresent = currentProperties.TryGetValue(field, out var currentValue);
                var snapshotPresent = snapshotProperties.TryGetValue(field, out var snapshotValue);
                // The snapshot value is shown as the old value and the current value as the new
                // one.
                return new ItemVersionDifference(
                    field,
                    HistoryDifferenceValue(field, snapshotPresent, snapshotValue),
                    HistoryDifferenceValue(field, currentPresent, currentValue));
            }).ToArray();
            return new ItemVersionSummary(
                RequiredString(version, "id"),
                String(version, "capturedAt") ?? "",
                String(version, "reason") ?? "changed",
                changedFields,
                differences);
        }).ToArray();
    }

    /// <summary>
    /// Sensitive fields are never shown, only that they differ. A missing field reads "Not set" and
    /// JSON null reads "None".
    /// </summary>
    static string HistoryDifferenceValue(string field, bool present, JsonElement value)
    {
        if (!present)
        {
            return "Not set";
        }
        if (field is
            "password" or "totp" or "totps" or "customFields" or "paymentCard" or
            "identity" or "softwareLicense" or "apiCredential" or "sshKey" or
            "wifi" or "data" or "passkeys" or "passwordHistory")
        {
            return "Concealed";
        }
        if (value.ValueKind == JsonValueKind.Null)
        {
            return "None";
        }
        var text = value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : value.GetRawText();
        // Long values are cut to 117 characters plus "...", so the text is at most 120 characters.
        return text.Length <= 120 ? text : text[..117] + "...";
    }

    /// <summary>
    /// Writes an otpauth URI with the label or account name as path and the secret, algorithm,
    /// digits and period in the query; issuer is added only when present.
    /// </summary>
    static string TotpUri(JsonElement value)
    {
        var label = Uri.EscapeDataString(String(value, "label") ?? String(value, "accountName") ?? "Passary");
        var query = new List<string>
        {
            $"secret={Uri.EscapeDataString(String(value, "secret") ?? "")}",
            $"algorithm={Uri.EscapeDataString(String(value, "algorithm") ?? "SHA1")}",
            $"digits={NullableInt32(value, "digits") ?? 6}",
            $"period={NullableInt32(value, "period") ?? 30}"
        };
        if (String(value, "issuer") is { } issuer)
        {
            query.Add($"issuer={Uri.EscapeDataString(issuer)}");
        }
        return $"otpauth://totp/{label}?{string.Join("&", query)}";
    }

    /// <summary>
    /// Advanced entries report their advanced type, so the editor shows exact-url or url-prefix,
    /// which ApplyUrlMode accepts again.
    /// </summary>
    static string UrlMode(JsonElement value)
    {
        var mode = String(value, "matchMode") ?? "exact-host";
        return mode == "advanced"
            ? String(value, "advancedMatchType") ?? "exact-url"
            : mode;
    }

    /// <summary>
    /// Produces the "type | Label = Value" lines that BuildCustomFields parses, writing autofill
    /// fields as autofill(name).
    /// </summary>
    static string[] FormatCustomFields(JsonElement item)
    {
        if (!item.TryGetProperty("customFields", out var fields) || fields.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return fields.EnumerateArray().Select(field =>
        {
            var type = String(field, "type") ?? "visible";
            if (type == "autofill")
            {
                type = $"autofill({String(field, "autofillName")})";
            }
            return $"{type} | {String(field, "label") ?? ""} = {String(field, "value") ?? ""}";
        }).ToArray();
    }

    /// <summary>
    /// Produces "Friendly Name = value" lines for the item type's section. TypeFieldKey maps these
    /// labels back to the same keys.
    /// </summary>
    static string[] FormatTypeFields(JsonElement item)
    {
        var type = String(item, "type") ?? "login";
        var field = type switch
        {
            "payment-card" => "paymentCard",
            "identity" => "identity",
            "software-license" => "softwareLicense",
            "api-credential" => "apiCredential",
            "ssh-key" => "sshKey",
            "wifi" => "wifi",
            "generic" => "data",
            _ => null
        };
        if (field is null || !item.TryGetProperty(field, out var fields) || fields.ValueKind != JsonValueKind.Object)
        {
            return [];
        }
        return fields.EnumerateObject()
            .Select(property => $"{FriendlyFieldName(property.Name)} = {JsonValueText(property.Value)}")
            .ToArray();
    }

    /// <summary>
    /// Uppercases the first letter and puts a space before each later uppercase letter; for
    /// example, cardholderName becomes "Cardholder Name" and address1 becomes "Address1".
    /// </summary>
    static string FriendlyFieldName(string value)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < value.Length; index++)
        {
            if (index > 0 && char.IsUpper(value[index])) builder.Append(' ');
            builder.Append(index == 0 ? char.ToUpperInvariant(value[index]) : value[index]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Strings are shown without quotes and booleans as true or false. Numbers and other kinds use
    /// their raw JSON text.
    /// </summary>
    static string JsonValueText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => value.GetRawText(),
        _ => value.GetRawText()
    };

    static FolderSummary FolderSummary(JsonElement folder) => new(
        RequiredString(folder, "id"),
        RequiredString(folder, "name"),
        String(folder, "parentId"),
        String(folder, "icon"),
        String(folder, "createdAt") ?? "",
        String(folder, "updatedAt") ?? "");

    /// <summary>
    /// Metadata fields are read only when the metadata is an object; otherwise they are null, false
    /// or an empty alias list.
    /// </summary>
    static TagSummary TagSummary(JsonElement tag)
    {
        var metadata = tag.TryGetProperty("metadata", out var value)
            && value.ValueKind == JsonValueKind.Object ? value : default;
        return new TagSummary(
            RequiredString(tag, "name"), Int32(tag, "itemCount"),
            metadata.ValueKind == JsonValueKind.Object ? String(metadata, "id") : null,
            metadata.ValueKind == JsonValueKind.Object ? String(metadata, "createdAt") : null,
            metadata.ValueKind == JsonValueKind.Object && Boolean(metadata, "deprecated"),
            metadata.ValueKind == JsonValueKind.Object ? String(metadata, "icon") : null,
            metadata.ValueKind == JsonValueKind.Object ? Strings(metadata, "aliases") : []);
    }

    /// <summary>
    /// Adds display text to a generated password. The entropy decides the strength label, the pool
    /// text lists the enabled character classes, and entropy below 50 bits adds a warning.
    /// </summary>
    static GeneratedPassword GeneratedPassword(
        string password,
        GeneratorOptions options,
        JsonElement result)
    {
        var alphabetSize = result.GetProperty("alphabetSize").GetInt32();
        var entropy = result.GetProperty("entropyBits").GetInt32();
        // Out-of-range metadata throws; the caller's catch turns it into a failure envelope.
        if (alphabetSize < 1 || entropy < 0 || entropy > 4096)
        {
            throw new InvalidDataException("The generator returned invalid strength metadata.");
        }
        var strength = entropy switch
        {
            >= 100 => "Very strong",
            >= 70 => "Strong",
            >= 50 => "Good",
            >= 36 => "Fair",
            _ => "Weak"
        };
        var pool = options.Type switch
        {
            "pin" => "Digits",
            "diceware" => "Diceware words",
            _ => string.Join(" + ", new[]
            {
                options.Lowercase ? "lowercase" : null,
                options.Uppercase ? "uppercase" : null,
                options.Numbers ? "numbers" : null,
                options.Symbols ? "symbols" : null
            }.Where(value => value is not null))
        };
        var warnings = new List<string>();
        if (entropy < 50) warnings.Add("Increase the length for a stronger generated secret.");
        return new GeneratedPassword(
            password, entropy, alphabetSize, pool, strength,
            EstimateGuessTime(entropy, 100), EstimateGuessTime(entropy, 10_000),
            EstimateGuessTime(entropy, 10_000_000_000), warnings.ToArray());
    }

    /// <summary>
    /// Estimates the average time to guess, half of 2^entropy divided by the rate, in log10 so
    /// large entropy cannot overflow. For example, 40 bits at 100 guesses per second gives about
    /// 9.74, above the one-year mark of about 7.50, so it shows as 1.7e2 years.
    /// </summary>
    static string EstimateGuessTime(int entropy, double guessesPerSecond)
    {
        var secondsLog10 = entropy * Math.Log10(2) - Math.Log10(guessesPerSecond) - Math.Log10(2);
        if (secondsLog10 < 0) return "under 1 second";
        if (secondsLog10 < Math.Log10(60)) return $"{Math.Pow(10, secondsLog10):0} seconds";
        if (secondsLog10 < Math.Log10(3600)) return $"{Math.Pow(10, secondsLog10) / 60:0} minutes";
        if (secondsLog10 < Math.Log10(31_557_600)) return $"{Math.Pow(10, secondsLog10) / 3600:0} hours";
        // A year is 31,557,600 seconds, or 365.25 days. The exponent is capped at 99 before
        // formatting.
        return $"{Math.Pow(10, Math.Min(secondsLog10 - Math.Log10(31_557_600), 99)):0.#e0} years";
    }

    /// <summary>
    /// Local estimate for the detail view, with one point each for length 8, 12 and 16 and for at
    /// least three character classes. For example, "Abcdefgh1234" has length 12 and three classes,
    /// scores 3 and shows as Strong.
    /// </summary>
    static string PasswordStrength(string password)
    {
        if (string.IsNullOrEmpty(password)) return "No password";
        var classes =
            (password.Any(char.IsLower) ? 1 : 0) +
            (password.Any(char.IsUpper) ? 1 : 0) +
            (password.Any(char.IsDigit) ? 1 : 0) +
            (password.Any(value => !char.IsLetterOrDigit(value)) ? 1 : 0);
        var score = Math.Min(
            4,
            (password.Length >= 8 ? 1 : 0) +
            (password.Length >= 12 ? 1 : 0) +
            (password.Length >= 16 ? 1 : 0) +
            (classes >= 3 ? 1 : 0));
        return score switch
        {
            4 => "Very strong",
            3 => "Strong",
            2 => "Fair",
            _ => "Weak"
        };
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the keyfile bytes, 64 characters long.
    /// </summary>
    static string Fingerprint(byte[] keyfile) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(keyfile));

    /// <summary>
    /// Turns load failures into installation guidance. A missing DLL error is split by whether the
    /// file exists, because a present file points to a missing dependency instead. Other exceptions
    /// keep their own message.
    /// </summary>
    static string FriendlyFailure(Exception error)
    {
        if (error is DllNotFoundException)
        {
            return File.Exists(Path.Combine(AppContext.BaseDirectory, "passary_platform.dll"))
                ? "Windows could not load Passary's native library or one of its dependencies. The library is installed; report this error and the Windows version to Passary support."
                : "The Passary installation is incomplete: passary_platform.dll is missing beside PassaryWindows.exe. Close Passary and reinstall with the current Windows installer.";
        }
        return error is BadImageFormatException
            ? "The Passary native library has the wrong Windows architecture. Close Passary and reinstall with the current x64 Windows installer."
            : error.Message;
    }

    /// <summary>
    /// The error message names the missing property, which helps tell which part of a native
    /// response was malformed.
    /// </summary>
    static string RequiredString(JsonElement element, string property) =>
        String(element, property) ?? throw new InvalidOperationException($"The native response is missing {property}.");

    /// <summary>
    /// Returns null when the element is not an object or the property is missing or not a string.
    /// This also covers a default element.
    /// </summary>
    static string? String(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Non-string array entries are skipped rather than failing the whole list.
    /// </summary>
    static string[] Strings(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString()!)
                    .ToArray()
                : [];
    }

    static Dictionary<string, string> StringMap(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object
            ? element.EnumerateObject()
                .Where(property => property.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(property => property.Name, property => property.Value.GetString()!,
                              StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);

    static Dictionary<string, int> Int32Map(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object
            ? element.EnumerateObject()
                .Where(property => property.Value.ValueKind == JsonValueKind.Number
                                  && property.Value.TryGetInt32(out _))
                .ToDictionary(property => property.Name, property => property.Value.GetInt32(),
                              StringComparer.Ordinal)
            : new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Only a real JSON boolean counts; a missing property or a string such as "true" reads as
    /// false.
    /// </summary>
    static bool Boolean(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
        && value.GetBoolean();

    static int Int32(JsonElement element, string property) =>
        NullableInt32(element, property) ?? 0;

    /// <summary>
    /// A number that does not fit in an int, such as a fraction or a value over int.MaxValue, reads
    /// as null.
    /// </summary>
    static int? NullableInt32(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var result)
            ? result
            : null;

    /// <summary>
    /// A missing or non-integer revision reads as 0.
    /// </summary>
    static long Int64(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var result)
            ? result
            : 0;

    /// <summary>
    /// Used only for the protocol version check, where a missing value reads as 0 and so never
    /// matches.
    /// </summary>
    static uint UInt32(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetUInt32(out var result)
            ? result
            : 0;
}
