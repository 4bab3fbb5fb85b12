/*
 * The library's start: one object per connection to a server. It creates the service client, the
 * realtime connection and the current user's key manager, and from them every manager. Sign-in is
 * not part of this library, so the user id sent with each call stands in for it.
 */
using System;
using PsrApi.Internals;
using PsrApi.Managers;

namespace PsrApi
{
    public class PsrApi
    {
        /// <param name="serverAddress">Base address of the server, e.g. http://127.0.0.1:5000/</param>
        /// <param name="userId">Id of the user the calls are made for.</param>
        /// <param name="privateKey">The user's RSA private key, PKCS#8 DER bytes.</param>
        public PsrApi(string serverAddress, Guid userId, byte[] privateKey)
        {
            ServiceClient = new PsrServiceClient(serverAddress, userId);
            RealtimeConnection = new PsrRealtimeConnection(serverAddress);
            var userKeyManager = new UserKeyManager(privateKey);
            PasswordManager = new PasswordManager();
            PolicyManager = new PolicyManager(this);
            RightManager = new RightManager(this);
            RoleManager = new RoleManager(this);
            PendingRightManager = new PendingRightManager(this, userKeyManager);
            RealtimeEventManager = new RealtimeEventManager(this);
        }

        internal PsrServiceClient ServiceClient { get; }
        internal PsrRealtimeConnection RealtimeConnection { get; }

        public PasswordManager PasswordManager { get; }
        public PolicyManager PolicyManager { get; }
        public RightManager RightManager { get; }
        public RoleManager RoleManager { get; }
        public PendingRightManager PendingRightManager { get; }
        public RealtimeEventManager RealtimeEventManager { get; }
    }
}
