// Stand-in for PurrNet.Authentication (PurrNet networking library): a client's payload is asked for when it
// connects and validated by the server; a denied client is told why and disconnected by the NetworkManager.
using System.Threading.Tasks;
using PurrNet.Transports;
using UnityEngine;

namespace PurrNet.Authentication
{
    public enum DenialKind { Denied }

    public struct AuthenticationRequest<T>
    {
        public T payload;
        public AuthenticationRequest(T payload) { this.payload = payload; }
    }

    public struct AuthenticationResponse<TDenial> where TDenial : struct
    {
        public bool success;
        public TDenial? denial;
        public string cookie;

        public static AuthenticationResponse<TDenial> Accept(string cookie = null) => new AuthenticationResponse<TDenial> { success = true, cookie = cookie };
        public static AuthenticationResponse<TDenial> Deny(TDenial reason) => new AuthenticationResponse<TDenial> { denial = reason };
    }

    public abstract class AuthenticationLayer : MonoBehaviour
    {
        internal abstract Task<bool> Authenticate(Connection connection);
        internal void Forget(Connection connection) => UnAuthenticateClient(connection);
        protected abstract void UnAuthenticateClient(Connection conn);
    }

    public abstract class AuthenticationBehaviour<TRequest, TDenial> : AuthenticationLayer where TDenial : struct
    {
        protected abstract Task<AuthenticationRequest<TRequest>> GetClientPayload();
        protected abstract Task<AuthenticationResponse<TDenial>> ValidateClientPayload(Connection conn, TRequest payload);

        protected virtual void OnDeniedByServer(DenialKind kind, TDenial? reason)
            => Debug.LogWarning($"The server denied authentication ({(reason.HasValue ? reason.Value.ToString() : kind.ToString())}).");

        internal override async Task<bool> Authenticate(Connection connection)
        {
            AuthenticationRequest<TRequest> request = await GetClientPayload();
            AuthenticationResponse<TDenial> response = await ValidateClientPayload(connection, request.payload);
            if (!response.success) OnDeniedByServer(DenialKind.Denied, response.denial);
            return response.success;
        }
    }
}
