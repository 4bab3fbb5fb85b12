/*
 * Example program: uses the library as the seed user alice against a running server (the
 * stand-in in stubs/ will do), whose address is its argument, e.g. http://127.0.0.1:5000/
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PsrApi.Data;
using PsrApi.Data.Enums;
using PsrApi.EntModels;
using PsrApi.Managers;

namespace Example
{
    /// <summary>
    /// Runs once through the library as a fixed seed user against the server at args[0]. It tries
    /// the password tools and the password policy, adds a role, then grants rights on a new data
    /// item to the user and to the role. The item's random 32-byte right key is wrapped for the
    /// user here, re-wrapped for the role by the pending-task step, and unwrapped with the role's
    /// private key to check the round trip. Notifications gathered meanwhile are printed last.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var alice = Guid.Parse("10000000-0000-0000-0000-000000000001");
            using var userKey = RSA.Create();
            // The private key passed in is the same pair used below to wrap the right key,
            // exported as PKCS#8 so UserKeyManager can import it and unwrap with OAEP SHA-256.
            var api = new PsrApi.PsrApi(args[0], alice, userKey.ExportPkcs8PrivateKey());
            var notifications = new List<string>();
            // Handlers are attached before any call, so the notifications caused by AddRole and
            // the rights calls are not missed.
            api.RealtimeEventManager.RoleChanged += (sender, e) => notifications.Add("role changed: " + e.Id);
            api.RealtimeEventManager.ContainerChanged += (sender, e) => notifications.Add("container changed: " + e.Id);

            Console.WriteLine("strength of 'qZ8$wX3!eR': " + api.PasswordManager.GetPasswordStrength("qZ8$wX3!eR"));
            var policy = await api.PolicyManager.GetCategoryPolicy(PsrPolicyCategory.Password);
            var result = PasswordManager.ValidatePassword(policy, "password");
            Console.WriteLine($"'password' valid: {result.IsValid}, errors: {string.Join(", ", result.Errors)}");
            Console.WriteLine("policy password: " + api.PasswordManager.GeneratePolicyPassword(policy));
            Console.WriteLine("phonetic password: " + api.PasswordManager.GeneratePhoneticPassword(12, 3, PasswordGeneratorSeparator.Hyphen));

            using var roleKey = RSA.Create();
            var role = await api.RoleManager.AddRole(new PsrRole { Name = "Example" }, roleKey.ExportSubjectPublicKeyInfo(), null);
            foreach (var listed in await api.RoleManager.GetRoleList(new PsrListFilter()))
            {
                Console.WriteLine("role: " + listed.Name);
            }

            var item = Guid.NewGuid();
            var rightKey = RandomNumberGenerator.GetBytes(32);
            // Order matters against the server in stubs. The user's right must hold its key before
            // the role's right is added, because only then is a re-wrap task queued for the role.
            await api.RightManager.AddLegitimateDataRight(item, alice, PsrRights.Read | PsrRights.Write);
            await api.RightManager.UpdateLegitimateDataRightKey(item, alice, userKey.Encrypt(rightKey, RSAEncryptionPadding.OaepSHA256));
            await api.RightManager.AddLegitimateDataRight(item, role.Id, PsrRights.Read);
            foreach (var right in await api.RightManager.GetLegitimateDataRights(item))
            {
                Console.WriteLine($"right on {item}: {right.LegitimateName} {right.Rights}");
            }

            await api.PendingRightManager.ResolvePendingDataRightTasksByDataId(item);
            var roleRight = await api.RightManager.GetLegitimateDataRight(item, role.Id, PsrRights.Read);
            // If no task was resolved, RightKey stays null and Decrypt throws.
            var unwrapped = roleKey.Decrypt(roleRight.RightKey, RSAEncryptionPadding.OaepSHA256);
            Console.WriteLine("pending task resolved, the role's key opens the right key: " + unwrapped.AsSpan().SequenceEqual(rightKey));

            // Gives the realtime reading loop time to deliver the last pushed lines before the
            // list is printed.
            await Task.Delay(500);
            notifications.ForEach(Console.WriteLine);
        }
    }
}
