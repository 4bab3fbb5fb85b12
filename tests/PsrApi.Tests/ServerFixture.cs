/*
 * Starts the server stand-in once for all tests on a free loopback port, and connects PsrApi
 * objects to it for seed users, each with a fresh private key unless one is given.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using PsrServer;
using Xunit;

namespace PsrApi.Tests
{
    public class ServerFixture : IDisposable
    {
        public static readonly Guid Alice = Guid.Parse("10000000-0000-0000-0000-000000000001");
        public static readonly Guid Bob = Guid.Parse("10000000-0000-0000-0000-000000000002");
        public static readonly Guid Carol = Guid.Parse("10000000-0000-0000-0000-000000000003");
        public static readonly Guid Developers = Guid.Parse("20000000-0000-0000-0000-000000000001");
        public static readonly Guid Auditors = Guid.Parse("20000000-0000-0000-0000-000000000002");

        private readonly WebApplication _server = PsrServerHost.Start(0);

        public string Address => _server.Urls.First() + "/";

        public PsrApi Connect(Guid userId, byte[] privateKey = null)
        {
            return new PsrApi(Address, userId, privateKey ?? RSA.Create().ExportPkcs8PrivateKey());
        }

        public void Dispose()
        {
            _server.StopAsync().Wait();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
