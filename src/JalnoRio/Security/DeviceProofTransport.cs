/*
 * Adds a bearer token and a signed per-request device proof to outgoing HttpWebRequests for the
 * configured server, and runs the enrollment, rotation and challenge exchanges that keep a device
 * key ready for that proof. PrepareAuthenticatedRequest checks its inputs and the origin, verifies
 * the session locally, and takes a named mutex for the audience, machine and tool binding. It then
 * finds or enrolls a key by reconciling with the server's key list, rotates the key when its
 * counter nears the limit, and fetches a challenge to sign into headers. Bootstrap calls go
 * through SendJson or SendGet, which parse size-limited, strict UTF-8 JSON envelopes that must
 * carry ok set to true. Local key state lives in DeviceKeyStore and is reconciled with server
 * records after every enrollment or rotation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace JalnoRio.Security
{
    internal static class DeviceProofTransport
    {
        /// <summary>
        /// Audience claim that the verified session token must carry exactly, compared ordinally,
        /// before any proof is built.
        /// </summary>
        private const string SessionAudience = "jalnorio-api";
        /// <summary>
        /// Cap on a bootstrap response body: 256 * 1024 = 262,144 bytes. ReadLimited rejects any
        /// response that grows past it.
        /// </summary>
        private const int MaximumResponseBytes = 256 * 1024;
        /// <summary>
        /// Margin below CounterRotationThreshold at which rotation begins. With a threshold of
        /// 10,000, for example, rotation would start once the counter reaches 8,976, leaving room
        /// for the counter values that requests and rotation still consume.
        /// </summary>
        private const int RotationHeadroom = 1024;
        /// <summary>
        /// No byte-order mark, and it throws on invalid bytes or unpaired surrogates, so malformed
        /// JSON text fails instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Headers that PrepareAuthenticatedRequest copies from the proof. EnsureNoProofHeaders
        /// requires every one of them to be empty on entry, so caller-set values never mix with
        /// generated ones.
        /// </summary>
        private static readonly string[] ProofHeaderNames = new[] {
            "X-ST-Device-Proof-Version",
            "X-ST-Device-Key-Id",
            "X-ST-Device-Challenge-Id",
            "X-ST-Device-Challenge-Token",
            "X-ST-Device-Challenge-Sha256",
            "X-ST-Device-Timestamp",
            "X-ST-Device-Counter",
            "X-ST-Device-Nonce",
            "X-ST-Device-Signature"
        };

        /// <summary>
        /// On success the returned lease owns the acquired sequence mutex, which is not released
        /// here. Exempt endpoints get a lease with no mutex and a false flag. On any failure after
        /// the mutex is created, it is released (if held) and disposed before the exception is
        /// rethrown.
        /// </summary>
        public static DeviceProofRequestLease PrepareAuthenticatedRequest(
            HttpWebRequest request,
            string configuredServerUrl,
            string sessionToken,
            string machineId,
            string toolSlug,
            byte[] rawBody,
            string contentType,
            int timeoutMs
        )
        {
            // The request URI is needed for the origin check, the exemption check and the signed
            // path, so a request without one is rejected up front.
            if (request == null || request.RequestUri == null)
                throw new DeviceProofException("device-proof-request-invalid");
            // A null body is rejected. Callers with no content must pass an empty array, because
            // the body bytes are part of the signed proof.
            if (rawBody == null || rawBody.Length > DeviceProofProtocol.MaxRequestBodyBytes)
                throw new DeviceProofException("device-proof-body-invalid");

            string token = sessionToken ?? "";
            // Rejects a token with leading or trailing whitespace instead of trimming it, so the
            // exact string that gets verified is the one sent in the Authorization header.
            if (token.Length == 0 || token != token.Trim())
                throw new DeviceProofException("device-proof-session-invalid");

            var configuredOrigin = NormalizeConfiguredOrigin(configuredServerUrl);
            // Only scheme, host and port are compared. The request's path and query are free but
            // must share the configured origin.
            EnsureSameOrigin(configuredOrigin, request.RequestUri);

            string normalizedTool = DeviceProofProtocol.NormalizeToolSlug(toolSlug);
            string normalizedMachine = DeviceProofProtocol.NormalizeMachineKey(machineId);
            // Throws for any origin that is neither the fixed production HTTPS host on port 443
            // nor a loopback address, so no other server can get a proof.
            string audience = DeriveAudience(configuredServerUrl, normalizedTool);
            string normalizedContentType = NormalizeContentType(contentType);
            // Runs before any header is written, so a conflict leaves the request untouched apart
            // from what the caller already set.
            EnsureNoProofHeaders(request);
            // The normalized content type is both set on the request and signed into the proof, so
            // the two always agree.
            ApplyContentContract(request, normalizedContentType);
            // With redirects off, the bearer token and proof headers cannot be carried to a
            // different URI by a server response.
            request.AllowAutoRedirect = false;

            SessionTokenClaims claimsModel;
            // The session must verify for this machine, name a positive user id and carry the
            // expected audience. Any failure maps to the same error code.
            if (!SessionTokenVerifier.VerifySession(token, normalizedMachine, out claimsModel) || claimsModel == null
                || claimsModel.UserId <= 0 || !string.Equals(claimsModel.Audience, SessionAudience, StringComparison.Ordinal))
                throw new DeviceProofException("device-proof-session-invalid");
            string normalizedSession = DeviceProofProtocol.NormalizeSessionId(claimsModel.SessionId);

            // The bearer header is set before the exemption check, so exempt endpoints such as
            // enrollment and challenge still carry the session token.
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            // Exempt paths are the login, registration and activation endpoints plus the
            // key-management endpoints this class calls itself. Signing them would require a key
            // that may not exist yet.
            if (IsProofExemptEndpoint(request.RequestUri))
                return new DeviceProofRequestLease(null, false);

            Mutex sequenceMutex = null;
            bool acquired = false;
            try
            {
                // One mutex per binding serializes key selection, rotation and counter use across
                // processes in the same session, so two requests cannot sign with the same
                // counter.
                sequenceMutex = CreateSequenceMutex(audience, normalizedMachine, normalizedTool);
                // The wait is clamped to 2,000–60,000 ms: a 500 ms timeout waits 2,000 ms, and a
                // 90,000 ms timeout waits 60,000 ms. An abandoned mutex still passes ownership to
                // this thread, so it counts as acquired.
                try { acquired = sequenceMutex.WaitOne(Math.Max(2000, Math.Min(60000, timeoutMs))); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                    throw new DeviceProofException("device-proof-transport-busy");

                DeviceKeyIdentity active;
                // existingActive records whether the key came from local state alone. Only then
                // does a challenge failure below get a second attempt.
                bool existingActive = DeviceKeyStore.TryFindActive(audience, normalizedMachine, normalizedTool, claimsModel.UserId, out active);
                // With no local active key, the server's records decide whether to resume a
                // pending enrollment, adopt a confirmed key or enroll a new one.
                if (!existingActive)
                    active = EnsureActiveKey(configuredOrigin, token, claimsModel, normalizedSession, audience, normalizedMachine, normalizedTool, timeoutMs);
                // Checked after enrollment as well, because a key reconciled from the server may
                // already be close to the threshold.
                if (active.Counter >= DeviceProofProtocol.CounterRotationThreshold - RotationHeadroom)
                    active = RotateKey(configuredOrigin, token, claimsModel, normalizedSession, active, timeoutMs);

                DeviceChallenge challenge;
                // A local key the server no longer accepts makes this call fail. In that case the
                // key is reconciled against the server, rotated if needed, and the challenge is
                // requested once more. A second failure propagates.
                try { challenge = RequestChallenge(configuredOrigin, token, active, claimsModel.UserId, normalizedSession, timeoutMs); }
                catch (DeviceProofException)
                {
                    // A key that was just reconciled with the server gets no retry, so a failure
                    // here cannot loop.
                    if (!existingActive)
                        throw;
                    active = EnsureActiveKey(configuredOrigin, token, claimsModel, normalizedSession, audience, normalizedMachine, normalizedTool, timeoutMs);
                    if (active.Counter >= DeviceProofProtocol.CounterRotationThreshold - RotationHeadroom)
                        active = RotateKey(configuredOrigin, token, claimsModel, normalizedSession, active, timeoutMs);
                    challenge = RequestChallenge(configuredOrigin, token, active, claimsModel.UserId, normalizedSession, timeoutMs);
                }
                // The proof covers the challenge, user, session, HTTP method, path with query,
                // content type and raw body. Changing any of these after this call makes the
                // signature disagree with what is sent.
                var proof = DeviceKeyStore.CreateRequestProof(active.LocalId, challenge, claimsModel.UserId, normalizedSession,
                    request.Method, request.RequestUri.PathAndQuery, normalizedContentType, rawBody);
                var headers = proof.ToHeaders();
                // Only the listed names are copied, so any other entries in the proof's header map
                // never reach the request.
                for (int i = 0; i < ProofHeaderNames.Length; i++)
                    request.Headers[ProofHeaderNames[i]] = headers[ProofHeaderNames[i]];
                // The mutex stays held so the signed counter is used by this request before
                // another request on the same binding can sign.
                return new DeviceProofRequestLease(sequenceMutex, true);
            }
            catch
            {
                // A release failure is swallowed so the original exception reaches the caller. The
                // mutex is disposed whether or not it was held.
                if (sequenceMutex != null)
                {
                    try { if (acquired) sequenceMutex.ReleaseMutex(); } catch { }
                    sequenceMutex.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Paths are compared ordinally and exactly, so a trailing slash or different case is not
        /// exempt. A null URI is not exempt.
        /// </summary>
        public static bool IsProofExemptEndpoint(Uri requestUri)
        {
            if (requestUri == null)
                return false;
            var path = requestUri.AbsolutePath;
            return string.Equals(path, "/api/login", StringComparison.Ordinal)
                || string.Equals(path, "/api/register", StringComparison.Ordinal)
                || string.Equals(path, "/api/licenses/activate", StringComparison.Ordinal)
                || string.Equals(path, "/api/device-keys/enroll/challenge", StringComparison.Ordinal)
                || string.Equals(path, "/api/device-keys/enroll", StringComparison.Ordinal)
                || string.Equals(path, "/api/device-proof/challenge", StringComparison.Ordinal)
                || string.Equals(path, "/api/device-keys/rotate/challenge", StringComparison.Ordinal)
                || string.Equals(path, "/api/device-keys/rotate", StringComparison.Ordinal)
                || string.Equals(path, "/api/me/device-keys", StringComparison.Ordinal);
        }

        /// <summary>
        /// Gives production a fixed audience, and gives each loopback origin its own audience
        /// derived from a hash, so keys enrolled against one local server are never found for
        /// another.
        /// </summary>
        public static string DeriveAudience(string configuredServerUrl, string toolSlug)
        {
            var origin = NormalizeConfiguredOrigin(configuredServerUrl);
            string tool = DeviceProofProtocol.NormalizeToolSlug(toolSlug);
            // The host, scheme and port must all match. Any other port or an HTTP scheme falls
            // through to the loopback rule.
            if (string.Equals(origin.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                && string.Equals(origin.IdnHost, "tool-server.example", StringComparison.Ordinal)
                && origin.Port == 443)
                return DeviceProofProtocol.NormalizeAudience(tool + ".production");
            if (!origin.IsLoopback)
                throw new DeviceProofException("device-proof-origin-not-allowed");

            byte[] originBytes = Encoding.ASCII.GetBytes(CanonicalOrigin(origin));
            byte[] digest = null;
            try
            {
                using (var sha = SHA256.Create())
                    digest = sha.ComputeHash(originBytes);
                var suffix = new StringBuilder(16);
                // Only the first 8 digest bytes are used, giving 16 lowercase hex characters, for
                // example tool.local- followed by 16 hex digits.
                for (int i = 0; i < 8; i++)
                    suffix.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                return DeviceProofProtocol.NormalizeAudience(tool + ".local-" + suffix);
            }
            finally
            {
                // Both buffers are zeroed even when hashing throws. Clear is also called when the
                // digest is still null.
                DeviceProofProtocol.Clear(originBytes);
                DeviceProofProtocol.Clear(digest);
            }
        }

        /// <summary>
        /// Re-reads the local active key, which may be null. If present, it is sent to the server
        /// as the preferred key when listing records, and the full server list is then reconciled.
        /// </summary>
        private static DeviceKeyIdentity EnsureActiveKey(
            Uri configuredOrigin,
            string token,
            SessionTokenClaims claims,
            string sessionId,
            string audience,
            string machineKey,
            string toolSlug,
            int timeoutMs
        )
        {
            DeviceKeyIdentity local = null;
            DeviceKeyStore.TryFindActive(audience, machineKey, toolSlug, claims.UserId, out local);
            var serverKeys = FetchServerKeys(configuredOrigin, token, machineKey, toolSlug, local, timeoutMs);
            return ReconcileOrResumeEnrollment(configuredOrigin, token, claims, sessionId, audience, machineKey, toolSlug, serverKeys, timeoutMs);
        }

        /// <summary>
        /// Decision order: more than one active server key is invalid; exactly one is adopted;
        /// otherwise a local active key must appear in the server's retired history; a matching
        /// pending key resumes enrollment; an unmatched pending key needs recovery; and only then
        /// is a fresh key enrolled.
        /// </summary>
        private static DeviceKeyIdentity ReconcileOrResumeEnrollment(
            Uri configuredOrigin,
            string token,
            SessionTokenClaims claims,
            string sessionId,
            string audience,
            string machineKey,
            string toolSlug,
            List<DeviceKeyServerRecord> serverKeys,
            int timeoutMs
        )
        {
            // Counting uses only records for this binding, but the confirmed path passes the
            // unfiltered list to ReconcileServerConfirmed.
            var records = FilterBinding(serverKeys, audience, machineKey, toolSlug);
            int activeCount = 0;
            for (int i = 0; i < records.Count; i++)
                if (records[i].Status == "active") activeCount++;
            if (activeCount > 1)
                throw new DeviceProofException("device-proof-server-state-invalid");
            if (activeCount == 1)
                return DeviceKeyStore.ReconcileServerConfirmed(audience, machineKey, toolSlug, claims.UserId, serverKeys);

            DeviceKeyIdentity localActive;
            DeviceKeyIdentity retiredLocalActive = null;
            // With no server-active key, a local active key is acceptable only if the server lists
            // it as retired. It is kept until the replacement is confirmed and then deleted in
            // CompleteEnrollment.
            if (DeviceKeyStore.TryFindActive(audience, machineKey, toolSlug, claims.UserId, out localActive))
            {
                if (FindMatchingRetiredServerKey(records, localActive) == null)
                    throw new DeviceProofException("device-proof-server-state-conflict");
                retiredLocalActive = localActive;
            }

            bool conflict = false;
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                // Any pending server record marks a conflict, but the first one that matches a
                // local pending key resumes that enrollment instead of starting a new one.
                if (record.Status != "pending") continue;
                conflict = true;
                DeviceKeyIdentity local;
                if (DeviceKeyStore.TryFindLocalKey(audience, machineKey, toolSlug, claims.UserId, record.KeyId, record.Fingerprint, out local)
                    && local.Status == "pending")
                    return CompleteEnrollment(configuredOrigin, token, claims, sessionId, local, retiredLocalActive, timeoutMs);
            }
            // A pending record with no local counterpart cannot be completed from this machine, so
            // no second key is enrolled beside it.
            if (conflict)
                throw new DeviceProofException("device-proof-recovery-required");

            // The fresh pending key has no server key id yet, so CompleteEnrollment deletes it if
            // enrollment fails before binding.
            var pending = DeviceKeyStore.CreatePending(audience, machineKey, toolSlug, claims.UserId, true);
            return CompleteEnrollment(configuredOrigin, token, claims, sessionId, pending, retiredLocalActive, timeoutMs);
        }

        /// <summary>
        /// Returns the single retired record matching the local key in id, fingerprint, assurance
        /// and binding. Any record whose status is not pending, revoked or rotated makes the whole
        /// search return null, and two matches are rejected as invalid server state.
        /// </summary>
        private static DeviceKeyServerRecord FindMatchingRetiredServerKey(List<DeviceKeyServerRecord> records, DeviceKeyIdentity localActive)
        {
            DeviceKeyServerRecord match = null;
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                if (record.Status == "pending") continue;
                if (record.Status != "revoked" && record.Status != "rotated")
                    return null;
                if (record.KeyId == localActive.KeyId
                    && DeviceProofProtocol.FixedTimeEquals(record.Fingerprint, localActive.Fingerprint)
                    && record.Assurance == localActive.Assurance
                    && record.Audience == localActive.Audience
                    && record.MachineKey == localActive.MachineKey
                    && record.ToolSlug == localActive.ToolSlug)
                {
                    if (match != null) throw new DeviceProofException("device-proof-server-state-invalid");
                    match = record;
                }
            }
            return match;
        }

        /// <summary>
        /// Two server round trips: the challenge request returns a key id to bind locally, then a
        /// signed enroll call is confirmed against the local key. A follow-up key listing feeds
        /// reconciliation.
        /// </summary>
        private static DeviceKeyIdentity CompleteEnrollment(
            Uri configuredOrigin,
            string token,
            SessionTokenClaims claims,
            string sessionId,
            DeviceKeyIdentity pending,
            DeviceKeyIdentity retiredLocalActive,
            int timeoutMs
        )
        {
            // A resumed pending key already has a server key id. It is preserved on failure so a
            // later run can find and finish it through the pending loop.
            bool preservePending = !string.IsNullOrEmpty(pending.KeyId);
            try
            {
                var challengeRequest = new Dictionary<string, object>();
                challengeRequest.Add("public_key_spki", pending.PublicKeySpki);
                challengeRequest.Add("assurance", pending.Assurance);
                var envelope = SendJson(configuredOrigin, "/api/device-keys/enroll/challenge", SerializeJson(challengeRequest),
                    token, pending.MachineKey, pending.ToolSlug, timeoutMs);
                RequireOk(envelope);
                string serverKeyId = Text(envelope, "key_id");
                long pendingExpiresAt = Number(envelope, "pending_expires_at");
                // Once the server has assigned a key id, the local pending key is bound to it and
                // kept even if later steps fail, matching the server's pending record.
                pending = DeviceKeyStore.BindPendingKey(pending.LocalId, serverKeyId, pendingExpiresAt);
                preservePending = true;
                var challenge = ParseChallenge(Object(envelope, "challenge"));
                var proof = DeviceKeyStore.CreateEnrollmentProof(pending.LocalId, challenge, claims.UserId, sessionId);
                var enrollRequest = new Dictionary<string, object>();
                enrollRequest.Add("protocol_version", proof.ProtocolVersion);
                enrollRequest.Add("key_id", proof.KeyId);
                enrollRequest.Add("public_key_spki", proof.PublicKeySpki);
                enrollRequest.Add("fingerprint", proof.Fingerprint);
                enrollRequest.Add("assurance", proof.Assurance);
                enrollRequest.Add("challenge_id", proof.ChallengeId);
                enrollRequest.Add("challenge_token", proof.ChallengeToken);
                enrollRequest.Add("challenge_hash", proof.ChallengeHash);
                enrollRequest.Add("timestamp", proof.Timestamp);
                enrollRequest.Add("counter", proof.Counter);
                enrollRequest.Add("nonce", proof.Nonce);
                enrollRequest.Add("signature", proof.Signature);
                envelope = SendJson(configuredOrigin, "/api/device-keys/enroll", SerializeJson(enrollRequest),
                    token, pending.MachineKey, pending.ToolSlug, timeoutMs);
                RequireOk(envelope);
                var serverRecord = ParseServerRecord(Object(envelope, "device_key"));
                // The server must echo this exact key as active, with its last counter equal to
                // the counter used in the enrollment proof.
                EnsureMutationResult(pending, serverRecord, "active", proof.Counter);
                var finalKeys = FetchServerKeys(configuredOrigin, token, pending.MachineKey, pending.ToolSlug,
                    retiredLocalActive ?? pending, timeoutMs);
                var active = DeviceKeyStore.ReconcileServerConfirmed(pending.Audience, pending.MachineKey, pending.ToolSlug, claims.UserId, finalKeys);
                // The old local key is deleted only after the server has confirmed a different
                // active key, so a failed enrollment leaves it for the next reconciliation.
                if (retiredLocalActive != null && !string.Equals(retiredLocalActive.LocalId, active.LocalId, StringComparison.Ordinal))
                    DeviceKeyStore.RevokeAndDelete(retiredLocalActive.LocalId);
                return active;
            }
            catch
            {
                // Only a pending key the server never bound is deleted. Cleanup errors are
                // swallowed so the original failure is rethrown.
                if (!preservePending)
                {
                    try { DeviceKeyStore.RevokeAndDelete(pending.LocalId); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Replaces a key near its counter limit with a new pending key. The rotation proof is
        /// signed by both keys, and the new key is expected back as active with counter 0.
        /// </summary>
        private static DeviceKeyIdentity RotateKey(
            Uri configuredOrigin,
            string token,
            SessionTokenClaims claims,
            string sessionId,
            DeviceKeyIdentity active,
            int timeoutMs
        )
        {
            var pending = DeviceKeyStore.CreatePending(active.Audience, active.MachineKey, active.ToolSlug, claims.UserId, true);
            // Unlike CompleteEnrollment, the new key here never starts with a server id, so it is
            // deleted on any failure before BindPendingKey succeeds.
            bool preservePending = false;
            try
            {
                var challengeRequest = new Dictionary<string, object>();
                challengeRequest.Add("old_key_id", active.KeyId);
                challengeRequest.Add("new_public_key_spki", pending.PublicKeySpki);
                challengeRequest.Add("assurance", pending.Assurance);
                var envelope = SendJson(configuredOrigin, "/api/device-keys/rotate/challenge", SerializeJson(challengeRequest),
                    token, active.MachineKey, active.ToolSlug, timeoutMs);
                RequireOk(envelope);
                pending = DeviceKeyStore.BindPendingKey(pending.LocalId, Text(envelope, "new_key_id"), Number(envelope, "pending_expires_at"));
                preservePending = true;
                var challenge = ParseChallenge(Object(envelope, "challenge"));
                var proof = DeviceKeyStore.CreateRotationProof(active.LocalId, pending.LocalId, challenge, claims.UserId, sessionId);
                var rotateRequest = new Dictionary<string, object>();
                rotateRequest.Add("protocol_version", proof.ProtocolVersion);
                rotateRequest.Add("old_key_id", proof.OldKeyId);
                rotateRequest.Add("new_key_id", proof.NewKeyId);
                rotateRequest.Add("new_public_key_spki", proof.NewPublicKeySpki);
                rotateRequest.Add("new_fingerprint", proof.NewFingerprint);
                rotateRequest.Add("challenge_id", proof.ChallengeId);
                rotateRequest.Add("challenge_token", proof.ChallengeToken);
                rotateRequest.Add("challenge_hash", proof.ChallengeHash);
                rotateRequest.Add("timestamp", proof.Timestamp);
                rotateRequest.Add("counter", proof.Counter);
                rotateRequest.Add("nonce", proof.Nonce);
                rotateRequest.Add("old_key_signature", proof.OldKeySignature);
                rotateRequest.Add("new_key_signature", proof.NewKeySignature);
                envelope = SendJson(configuredOrigin, "/api/device-keys/rotate", SerializeJson(rotateRequest),
                    token, active.MachineKey, active.ToolSlug, timeoutMs);
                RequireOk(envelope);
                var serverRecord = ParseServerRecord(Object(envelope, "device_key"));
                // The new key starts fresh on the server, so its last counter must be 0 rather
                // than the proof's counter.
                EnsureMutationResult(pending, serverRecord, "active", 0);
                // The old key is preferred so the listing returns it in history. Reconciliation
                // then decides the local state of both keys.
                var finalKeys = FetchServerKeys(configuredOrigin, token, active.MachineKey, active.ToolSlug, active, timeoutMs);
                return DeviceKeyStore.ReconcileServerConfirmed(active.Audience, active.MachineKey, active.ToolSlug, claims.UserId, finalKeys);
            }
            catch
            {
                if (!preservePending)
                {
                    try { DeviceKeyStore.RevokeAndDelete(pending.LocalId); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// The challenge is accepted only if ParseChallenge's hash check passes and it validates
        /// for the request purpose, this key, user and session at the timestamp the proof will use.
        /// </summary>
        private static DeviceChallenge RequestChallenge(Uri configuredOrigin, string token, DeviceKeyIdentity key, long userId, string sessionId, int timeoutMs)
        {
            var body = new Dictionary<string, object>();
            body.Add("key_id", key.KeyId);
            var envelope = SendJson(configuredOrigin, "/api/device-proof/challenge", SerializeJson(body), token, key.MachineKey, key.ToolSlug, timeoutMs);
            RequireOk(envelope);
            var challenge = ParseChallenge(Object(envelope, "challenge"));
            DeviceProofProtocol.ValidateChallenge(challenge, "request", key, userId, sessionId,
                DeviceProofProtocol.ChallengeProofTimestamp(challenge));
            return challenge;
        }

        /// <summary>
        /// The history parameter asks for retired records as well. The preferred key's id and
        /// fingerprint are URI-escaped into the query.
        /// </summary>
        private static List<DeviceKeyServerRecord> FetchServerKeys(
            Uri configuredOrigin,
            string token,
            string machineKey,
            string toolSlug,
            DeviceKeyIdentity preferred,
            int timeoutMs
        )
        {
            string uri = "/api/me/device-keys?history=retired-v1";
            if (preferred != null)
            {
                // The preferred key must belong to the same machine and tool and already carry a
                // server id and fingerprint. A pending key that was never bound fails here.
                if (preferred.MachineKey != machineKey || preferred.ToolSlug != toolSlug
                    || string.IsNullOrEmpty(preferred.KeyId) || string.IsNullOrEmpty(preferred.Fingerprint))
                    throw new DeviceProofException("device-proof-local-key-invalid");
                uri += "&preferred_key_id=" + Uri.EscapeDataString(preferred.KeyId)
                    + "&preferred_fingerprint=" + Uri.EscapeDataString(preferred.Fingerprint);
            }
            var envelope = SendGet(configuredOrigin, uri, token, machineKey, toolSlug, timeoutMs);
            RequireOk(envelope);
            object rawKeys;
            if (!envelope.TryGetValue("device_keys", out rawKeys))
                throw new DeviceProofException("device-proof-response-invalid");
            var array = rawKeys as IEnumerable;
            // A string also implements IEnumerable, so it is excluded explicitly. Otherwise a
            // string value would be walked character by character.
            if (array == null || rawKeys is string)
                throw new DeviceProofException("device-proof-response-invalid");
            var result = new List<DeviceKeyServerRecord>();
            foreach (var item in array)
            {
                var data = item as Dictionary<string, object>;
                if (data == null) throw new DeviceProofException("device-proof-response-invalid");
                result.Add(ParseServerRecord(data));
                // The count is checked after each add, so 128 records pass and the 129th fails.
                if (result.Count > 128)
                    throw new DeviceProofException("device-proof-response-invalid");
            }
            return result;
        }

        private static List<DeviceKeyServerRecord> FilterBinding(List<DeviceKeyServerRecord> records, string audience, string machineKey, string toolSlug)
        {
            var result = new List<DeviceKeyServerRecord>();
            for (int i = 0; i < records.Count; i++)
                if (records[i].Audience == audience && records[i].MachineKey == machineKey && records[i].ToolSlug == toolSlug)
                    result.Add(records[i]);
            return result;
        }

        /// <summary>
        /// body is zeroed in the finally block whether sending succeeds or fails, so callers pass
        /// freshly serialized bytes they do not reuse.
        /// </summary>
        private static Dictionary<string, object> SendJson(Uri configuredOrigin, string path, byte[] body, string token, string machineKey, string toolSlug, int timeoutMs)
        {
            var request = CreateBootstrapRequest(configuredOrigin, path, "POST", token, machineKey, toolSlug, timeoutMs);
            request.ContentType = "application/json";
            request.Headers[HttpRequestHeader.ContentEncoding] = "identity";
            // A fixed content length sends the exact serialized bytes in one piece.
            request.ContentLength = body.Length;
            try
            {
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                return ReadJsonResponse(request);
            }
            finally { DeviceProofProtocol.Clear(body); }
        }

        private static Dictionary<string, object> SendGet(Uri configuredOrigin, string path, string token, string machineKey, string toolSlug, int timeoutMs)
        {
            var request = CreateBootstrapRequest(configuredOrigin, path, "GET", token, machineKey, toolSlug, timeoutMs);
            // A GET carries no body. The content type and encoding headers are set as they are for
            // POST.
            request.ContentType = "application/octet-stream";
            request.Headers[HttpRequestHeader.ContentEncoding] = "identity";
            return ReadJsonResponse(request);
        }

        /// <summary>
        /// Each bootstrap request bypasses caching, does not follow redirects, and sets the
        /// certificate validation callback on the request itself instead of relying on process-wide
        /// settings.
        /// </summary>
        private static HttpWebRequest CreateBootstrapRequest(Uri configuredOrigin, string path, string method, string token, string machineKey, string toolSlug, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(configuredOrigin, path));
            request.Method = method;
            request.UserAgent = "JalnoRioDeviceProof/1";
            request.Accept = "application/json";
            // The timeout has a floor of 2,000 ms but, unlike the mutex wait, no ceiling.
            request.Timeout = Math.Max(2000, timeoutMs);
            request.ReadWriteTimeout = Math.Max(2000, timeoutMs);
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.AllowAutoRedirect = false;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            request.Headers["X-AlbeRel-Machine-Id"] = machineKey;
            request.Headers["X-ST-Tool-Slug"] = toolSlug;
            request.ServerCertificateValidationCallback = GSPNToolV2.Launcher.TlsPinning.ValidateServerCertificate;
            return request;
        }

        private static Dictionary<string, object> ReadJsonResponse(HttpWebRequest request)
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    // Redirect statuses are returned instead of followed because redirects are
                    // disabled, and they fail this check along with any other non-2xx status that
                    // still produces a response.
                    if (status < 200 || status >= 300)
                        throw new DeviceProofException("device-proof-bootstrap-request-failed");
                    // Parameters after a semicolon are ignored, so application/json; charset=utf-8
                    // passes. An empty or missing content encoding counts as identity.
                    var type = (response.ContentType ?? "").Split(';')[0].Trim();
                    if (!string.Equals(type, "application/json", StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrEmpty(response.ContentEncoding)
                            && !string.Equals(response.ContentEncoding, "identity", StringComparison.OrdinalIgnoreCase)))
                        throw new DeviceProofException("device-proof-response-invalid");
                    // Challenge responses must forbid storage, and any response without no-store
                    // in Cache-Control is rejected. Other endpoints are not held to this.
                    if (IsChallengeEndpoint(request.RequestUri)
                        && ((response.Headers[HttpResponseHeader.CacheControl] ?? "")
                            .IndexOf("no-store", StringComparison.OrdinalIgnoreCase) < 0))
                        throw new DeviceProofException("device-proof-response-invalid");
                    byte[] body = ReadLimited(response.GetResponseStream());
                    try
                    {
                        // Invalid UTF-8 makes the strict decoder throw, and the general catch
                        // below reports that as a failed request. A JSON null body deserializes to
                        // null and is rejected.
                        var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(StrictUtf8.GetString(body));
                        if (data == null)
                            throw new DeviceProofException("device-proof-response-invalid");
                        return data;
                    }
                    finally { DeviceProofProtocol.Clear(body); }
                }
            }
            catch (DeviceProofException) { throw; }
            catch (WebException ex)
            {
                // An error status arrives as a WebException whose response holds the connection
                // until it is disposed.
                ex.Response?.Dispose();
                // Transport failures and HTTP error statuses both come out as the same
                // failed-request code, with the original exception kept as the inner exception.
                throw new DeviceProofException("device-proof-bootstrap-request-failed", ex);
            }
            catch (Exception ex) { throw new DeviceProofException("device-proof-bootstrap-request-failed", ex); }
        }

        /// <summary>
        /// Disposes the input stream. Only the reusable read buffer is zeroed. The returned copy
        /// belongs to the caller, which clears it after parsing.
        /// </summary>
        private static byte[] ReadLimited(Stream input)
        {
            if (input == null) throw new DeviceProofException("device-proof-response-invalid");
            using (input)
            using (var output = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                try
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Exactly 262,144 bytes is allowed. With 262,000 bytes stored, a further
                        // 4,096-byte read gives 266,096, which exceeds the cap and throws.
                        if (output.Length + read > MaximumResponseBytes)
                            throw new DeviceProofException("device-proof-response-invalid");
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
                finally { DeviceProofProtocol.Clear(buffer); }
            }
        }

        private static DeviceChallenge ParseChallenge(Dictionary<string, object> data)
        {
            var challenge = new DeviceChallenge
            {
                Token = Text(data, "token"),
                ChallengeId = Text(data, "challenge_id"),
                ChallengeHash = Text(data, "challenge_hash"),
                Purpose = Text(data, "purpose"),
                KeyId = Text(data, "key_id"),
                Audience = Text(data, "audience"),
                UserId = Number(data, "user_id"),
                MachineKey = Text(data, "machine_key"),
                ToolSlug = Text(data, "tool_slug"),
                SessionId = Text(data, "session_id"),
                CreatedAt = Number(data, "created_at"),
                ExpiresAt = Number(data, "expires_at")
            };
            // The challenge hash is recomputed from the parsed fields and compared in fixed time,
            // so a challenge whose fields were changed after hashing is rejected before use.
            if (!DeviceProofProtocol.FixedTimeEquals(DeviceProofProtocol.ComputeChallengeHash(challenge), challenge.ChallengeHash))
                throw new DeviceProofException("device-proof-challenge-invalid");
            return challenge;
        }

        /// <summary>
        /// Each identifying field goes through the protocol normalizers, so later comparisons with
        /// local keys are plain ordinal equality.
        /// </summary>
        private static DeviceKeyServerRecord ParseServerRecord(Dictionary<string, object> data)
        {
            var record = new DeviceKeyServerRecord
            {
                KeyId = DeviceProofProtocol.NormalizeKeyId(Text(data, "key_id")),
                Fingerprint = DeviceProofProtocol.NormalizeFingerprint(Text(data, "fingerprint")),
                Assurance = Text(data, "assurance"),
                Audience = DeviceProofProtocol.NormalizeAudience(Text(data, "audience")),
                MachineKey = DeviceProofProtocol.NormalizeMachineKey(Text(data, "machine_key")),
                ToolSlug = DeviceProofProtocol.NormalizeToolSlug(Text(data, "tool_slug")),
                Status = Text(data, "status"),
                LastCounter = Number(data, "last_counter")
            };
            // Assurance and status must come from fixed sets, compared case-sensitively, and a
            // negative last counter is rejected.
            if ((record.Assurance != "software" && record.Assurance != "cng-nonexportable" && record.Assurance != "tpm-attested")
                || (record.Status != "pending" && record.Status != "active"
                    && record.Status != "revoked" && record.Status != "rotated")
                || record.LastCounter < 0 || record.LastCounter > long.MaxValue)
                throw new DeviceProofException("device-proof-response-invalid");
            return record;
        }

        /// <summary>
        /// Confirms that the server applied a mutation to exactly this local key, with matching
        /// identity and binding, the expected status, and the expected last counter.
        /// </summary>
        private static void EnsureMutationResult(DeviceKeyIdentity local, DeviceKeyServerRecord server, string status, long expectedCounter)
        {
            if (local == null || server.KeyId != local.KeyId || !DeviceProofProtocol.FixedTimeEquals(server.Fingerprint, local.Fingerprint)
                || server.Assurance != local.Assurance || server.Audience != local.Audience || server.MachineKey != local.MachineKey
                || server.ToolSlug != local.ToolSlug || server.Status != status || server.LastCounter != expectedCounter)
                throw new DeviceProofException("device-proof-mutation-not-confirmed");
        }

        private static byte[] SerializeJson(Dictionary<string, object> data)
        {
            // The strict encoder throws on an unpaired surrogate in any string value instead of
            // sending replacement bytes.
            return StrictUtf8.GetBytes(new JavaScriptSerializer().Serialize(data));
        }

        /// <summary>
        /// A missing key, a null value or a non-object value all raise the same response-invalid
        /// error.
        /// </summary>
        private static Dictionary<string, object> Object(Dictionary<string, object> data, string name)
        {
            object raw;
            var value = data != null && data.TryGetValue(name, out raw) ? raw as Dictionary<string, object> : null;
            if (value == null) throw new DeviceProofException("device-proof-response-invalid");
            return value;
        }

        private static string Text(Dictionary<string, object> data, string name)
        {
            object raw;
            if (data == null || !data.TryGetValue(name, out raw) || raw == null)
                throw new DeviceProofException("device-proof-response-invalid");
            var text = raw as string;
            // Empty strings are rejected as if missing, and a number or boolean where text is
            // expected also fails.
            if (text == null || text.Length == 0)
                throw new DeviceProofException("device-proof-response-invalid");
            return text;
        }

        private static long Number(Dictionary<string, object> data, string name)
        {
            object raw;
            long value;
            // The value is turned into a string and parsed as a plain integer, so 42 or "42" pass,
            // while 1.5, true or a value beyond the long range fail.
            if (data == null || !data.TryGetValue(name, out raw) || raw == null
                || !long.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                throw new DeviceProofException("device-proof-response-invalid");
            return value;
        }

        private static void RequireOk(Dictionary<string, object> data)
        {
            object raw;
            // Only a real boolean true passes. The string "true" or a missing field both fail.
            if (data == null || !data.TryGetValue("ok", out raw) || !(raw is bool) || !((bool)raw))
                throw new DeviceProofException("device-proof-response-invalid");
        }

        private static void EnsureNoProofHeaders(HttpWebRequest request)
        {
            for (int i = 0; i < ProofHeaderNames.Length; i++)
                if (!string.IsNullOrEmpty(request.Headers[ProofHeaderNames[i]]))
                    throw new DeviceProofException("device-proof-header-conflict");
        }

        private static bool IsChallengeEndpoint(Uri uri)
        {
            if (uri == null) return false;
            var path = uri.AbsolutePath;
            return string.Equals(path, "/api/device-keys/enroll/challenge", StringComparison.Ordinal)
                || string.Equals(path, "/api/device-proof/challenge", StringComparison.Ordinal)
                || string.Equals(path, "/api/device-keys/rotate/challenge", StringComparison.Ordinal);
        }

        private static void ApplyContentContract(HttpWebRequest request, string contentType)
        {
            request.ContentType = contentType;
            request.Headers[HttpRequestHeader.ContentEncoding] = "identity";
            request.SendChunked = false;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so parameters such as a charset or different
        /// capitalization are rejected instead of being stripped.
        /// </summary>
        private static string NormalizeContentType(string contentType)
        {
            if (contentType == "application/json"
                || contentType == "application/octet-stream"
                || contentType == "application/x-www-form-urlencoded"
                || contentType == "text/plain")
                return contentType;
            throw new DeviceProofException("device-proof-content-type-invalid");
        }

        private static Mutex CreateSequenceMutex(string audience, string machineKey, string toolSlug)
        {
            // The newlines keep the parts separate in the material, so moving characters from one
            // part into the next changes the digest and the mutex name.
            byte[] material = Encoding.UTF8.GetBytes(audience + "\n" + machineKey + "\n" + toolSlug);
            byte[] digest = null;
            try
            {
                using (var sha = SHA256.Create()) digest = sha.ComputeHash(material);
                // The Local prefix scopes the mutex to the current session. The full 32-byte
                // digest becomes 64 uppercase hex characters.
                var name = new StringBuilder(@"Local\JalnoRio.DeviceProof.Transport.");
                for (int i = 0; i < digest.Length; i++) name.Append(digest[i].ToString("X2", CultureInfo.InvariantCulture));
                return new Mutex(false, name.ToString());
            }
            finally
            {
                DeviceProofProtocol.Clear(material);
                DeviceProofProtocol.Clear(digest);
            }
        }

        private static Uri NormalizeConfiguredOrigin(string value)
        {
            Uri uri;
            // Only http and https are accepted, with no user info, query, fragment or non-root
            // path. Plain http is allowed only for loopback hosts.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)
                || (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                    && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal))
                || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
                || (uri.AbsolutePath.Length > 0 && uri.AbsolutePath != "/")
                || (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback))
                throw new DeviceProofException("device-proof-origin-invalid");
            return new Uri(CanonicalOrigin(uri) + "/", UriKind.Absolute);
        }

        private static string CanonicalOrigin(Uri uri)
        {
            // The host is compared in its IDN form and lowercased, and IPv6 literals are bracketed
            // again so the result stays a valid origin string.
            string host = uri.IdnHost.ToLowerInvariant();
            if (uri.HostNameType == UriHostNameType.IPv6) host = "[" + host + "]";
            bool defaultPort = (uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443) || (uri.Scheme == Uri.UriSchemeHttp && uri.Port == 80);
            return uri.Scheme.ToLowerInvariant() + "://" + host + (defaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
        }

        private static void EnsureSameOrigin(Uri configuredOrigin, Uri requestUri)
        {
            // Both sides are canonicalized, so differences in case, IDN spelling or an explicit
            // default port do not count as a mismatch.
            if (!string.Equals(CanonicalOrigin(configuredOrigin), CanonicalOrigin(requestUri), StringComparison.Ordinal))
                throw new DeviceProofException("device-proof-origin-mismatch");
        }
    }
}
