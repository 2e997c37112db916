// Stand-in for PurrNet.Authentication (PurrNet networking library): a client's payload is asked for when it
// connects and validated by the server; a denied client is told why and disconnected by the NetworkManager.
// Across processes the payload and the denial travel packed with the stand-in's packers.
using System;
using System.Threading.Tasks;
using PurrNet.Packing;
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
        internal abstract Task<byte[]> PackClientPayload();
        internal abstract Task<(bool accepted, byte[] denial)> Validate(Connection connection, byte[] payload);
        internal abstract void Denied(byte[] denial);
        internal void Forget(Connection connection) => UnAuthenticateClient(connection);
        protected abstract void UnAuthenticateClient(Connection conn);
    }

    public abstract class AuthenticationBehaviour<TRequest, TDenial> : AuthenticationLayer where TDenial : struct
    {
        protected abstract Task<AuthenticationRequest<TRequest>> GetClientPayload();
        protected abstract Task<AuthenticationResponse<TDenial>> ValidateClientPayload(Connection conn, TRequest payload);

        protected virtual void OnDeniedByServer(DenialKind kind, TDenial? reason)
            => Debug.LogWarning($"The server denied authentication ({(reason.HasValue ? reason.Value.ToString() : kind.ToString())}).");

        /// <summary>
        /// In this stub the client's payload goes straight to ValidateClientPayload in the same
        /// call, unpacked and never sent, unlike PurrNet, where the client sends its payload to the
        /// server and the server validates it there.
        /// </summary>
        internal override async Task<bool> Authenticate(Connection connection)
        {
            AuthenticationRequest<TRequest> request = await GetClientPayload();
            AuthenticationResponse<TDenial> response = await ValidateClientPayload(connection, request.payload);
            if (!response.success) OnDeniedByServer(DenialKind.Denied, response.denial);
            return response.success;
        }

        internal override async Task<byte[]> PackClientPayload()
        {
            AuthenticationRequest<TRequest> request = await GetClientPayload();
            var packer = new BitPacker();
            Packer<TRequest>.Write(packer, request.payload);
            return packer.ToArray();
        }

        internal override async Task<(bool accepted, byte[] denial)> Validate(Connection connection, byte[] payload)
        {
            TRequest request = default;
            try { Packer<TRequest>.Read(new BitPacker(payload), ref request); }
            catch (Exception e)
            {
                Debug.LogWarning($"An unreadable authentication payload from {connection} was denied: {e.Message}");
                return (false, PackDenial(null));
            }
            AuthenticationResponse<TDenial> response = await ValidateClientPayload(connection, request);
            return (response.success, response.success ? null : PackDenial(response.denial));
        }

        internal override void Denied(byte[] denial)
        {
            TDenial? reason = null;
            try
            {
                var packer = new BitPacker(denial);
                TDenial value = default;
                if (packer.ReadBits(1) != 0) { Packer<TDenial>.Read(packer, ref value); reason = value; }
            }
            catch (Exception e) { Debug.LogWarning($"The server's denial could not be read: {e.Message}"); }
            OnDeniedByServer(DenialKind.Denied, reason);
        }

        static byte[] PackDenial(TDenial? denial)
        {
            var packer = new BitPacker();
            packer.WriteBits(denial.HasValue ? 1UL : 0UL, 1);
            if (denial.HasValue) Packer<TDenial>.Write(packer, denial.Value);
            return packer.ToArray();
        }
    }
}
