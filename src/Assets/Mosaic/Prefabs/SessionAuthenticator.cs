/*
 * Runs join authentication for a game session. On the client, it builds a join request from the
 * attached GameSession's username, preferred colour and pending role, and passes server denials
 * back to that session. On the server, it checks the request, counts free slots and stores each
 * accepted request by connection. A later TryConsume call or an unauthentication removes the
 * stored request.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PurrNet.Authentication;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;

namespace Session
{
    [RequireComponent(typeof(GameSession))]
    public sealed class SessionAuthenticator : AuthenticationBehaviour<SessionJoinRequest, SessionJoinDenial>
    {
        /// <summary>
        /// Accepted requests wait here until consumed, and they count against capacity so that
        /// joins accepted close together are counted together.
        /// </summary>
        private readonly Dictionary<Connection, SessionJoinRequest> accepted = new();
        private GameSession session;
        private void Awake() => session = GetComponent<GameSession>();

        protected override Task<AuthenticationRequest<SessionJoinRequest>> GetClientPayload()
        {
            // Without a GameSession component, defaults are sent instead.
            return Task.FromResult(new AuthenticationRequest<SessionJoinRequest>(new SessionJoinRequest(
                session ? session.Username : "Player", session ? session.PreferredColor : PlayerColorId.Teal,
                session ? session.PendingJoinRole : SessionRole.Player)));
        }

        protected override Task<AuthenticationResponse<SessionJoinDenial>> ValidateClientPayload(Connection conn, SessionJoinRequest request)
        {
            // Requests with an invalid username or an undefined role byte are rejected before any
            // capacity checks.
            if (!session || !SessionRules.TryNormalizeUsername(request.username, out var username, out _)
                || !System.Enum.IsDefined(typeof(SessionRole), request.role)) return Deny(SessionJoinDenial.InvalidRequest);
            if (session.State is SessionState.Loading or SessionState.InGame) return Deny(SessionJoinDenial.RunAlreadyStarted);

            var pendingPlayers = 0; var pendingSpectators = 0;
            // The connection's own earlier entry is skipped, so re-authenticating does not count
            // it twice. With 2 assigned players and 1 other pending player, CanAdmit sees 3
            // players.
            foreach (var entry in accepted)
                if (!entry.Key.Equals(conn)) { if (entry.Value.role == SessionRole.Player) pendingPlayers++; else pendingSpectators++; }
            if (request.role == SessionRole.Player && !SessionRules.CanAdmit(request.role, session.AssignedPlayerCount + pendingPlayers, session.AssignedSpectatorCount + pendingSpectators))
                return Deny(SessionJoinDenial.PlayerSlotsFull);
            // Each role is checked separately so that the denial reason names the right kind of
            // slot.
            if (request.role == SessionRole.Spectator && !SessionRules.CanAdmit(request.role, session.AssignedPlayerCount + pendingPlayers, session.AssignedSpectatorCount + pendingSpectators))
                return Deny(SessionJoinDenial.SpectatorSlotsFull);

            // The struct is a local copy, so the normalized name is written before it is stored.
            request.username = username;
            accepted[conn] = request;
            return Task.FromResult(AuthenticationResponse<SessionJoinDenial>.Accept());
        }

        protected override void OnDeniedByServer(DenialKind kind, SessionJoinDenial? reason) => session?.HandleJoinDenied(reason);
        protected override void UnAuthenticateClient(Connection conn) => accepted.Remove(conn);

        /// <summary>
        /// Removing the entry on success means each accepted request can be consumed only once.
        /// </summary>
        internal bool TryConsume(Connection connection, out SessionJoinRequest request)
        {
            if (!accepted.TryGetValue(connection, out request)) return false;
            accepted.Remove(connection);
            return true;
        }

        private static Task<AuthenticationResponse<SessionJoinDenial>> Deny(SessionJoinDenial reason) => Task.FromResult(AuthenticationResponse<SessionJoinDenial>.Deny(reason));
    }

    public struct SessionJoinRequest : IPackedAuto, IPurrEquatable<SessionJoinRequest>
    {
        public string username; public byte preferredColor; public SessionRole role;
        /// <summary>
        /// The colour is stored as a byte and must be cast back to PlayerColorId when read.
        /// </summary>
        public SessionJoinRequest(string username, PlayerColorId preferredColor, SessionRole role) { this.username = username; this.preferredColor = (byte)preferredColor; this.role = role; }
    }
}
