/*
 * The server jobs through PsrApi against the server stand-in: policies, reading rights,
 * changing rights, the connection's own rights, reading roles, changing roles, resolving pending
 * right tasks and live notifications. Each test works on fresh data items, so the tests share one
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PsrApi.Data;
using PsrApi.Data.Behaviours;
using PsrApi.Data.Enums;
using PsrApi.EntModels;
using PsrApi.Managers;
using Xunit;
using static PsrApi.Tests.ServerFixture;

namespace PsrApi.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own _item and connections
    /// while sharing one server.
    /// </summary>
    [Collection("server")]
    public class ServerTests
    {
        private readonly ServerFixture _server;
        private readonly PsrApi _alice;
        private readonly PsrApi _bob;
        private readonly RightManager _rights;
        /// <summary>
        /// Every right in a test is written against this fresh id, so reads by item never see rows
        /// from other tests.
        /// </summary>
        private readonly Guid _item = Guid.NewGuid();

        public ServerTests(ServerFixture server)
        {
            _server = server;
            _alice = server.Connect(Alice);
            _bob = server.Connect(Bob);
            _rights = _alice.RightManager;
        }

        /// <summary>
        /// Sorting by Guid makes the comparisons independent of server order. The seed users
        /// 10…01–03 sort before the roles 20…, which is the order of the expected arrays.
        /// </summary>
        private async Task<Guid[]> LegitimateIds(Task<IEnumerable<PsrDataRight>> rights)
        {
            return (await rights).Select(r => r.LegitimateId).OrderBy(id => id).ToArray();
        }

        [Fact]
        public async Task ReadsPoliciesByIdAllAndCategory()
        {
            var policies = await _alice.PolicyManager.GetPolicies();
            Assert.Equal(2, policies.Select(p => p.Category).Distinct().Count());
            var userPolicy = await _alice.PolicyManager.GetCategoryPolicy(PsrPolicyCategory.User);
            Assert.Equal(PsrPolicyCategory.User, userPolicy.Category);
            Assert.Equal(userPolicy.PasswordLenght, (await _alice.PolicyManager.GetPolicy(userPolicy.Id)).PasswordLenght);
            // An unknown policy id fails with HttpRequestException rather than returning null.
            await Assert.ThrowsAsync<HttpRequestException>(() => _alice.PolicyManager.GetPolicy(Guid.NewGuid()));
        }

        [Fact]
        public async Task ReadsRightsSingleAllSeveralViaRolesAndAdministrators()
        {
            var other = Guid.NewGuid();
            await _rights.AddLegitimateDataRight(_item, Alice, PsrRights.Read | PsrRights.Write);
            await _rights.AddLegitimateDataRight(_item, Developers, PsrRights.Read);
            await _rights.AddLegitimateDataRight(other, Carol, PsrRights.Read);
            Assert.Equal(Alice, (await _rights.GetLegitimateDataRight(_item, Alice, PsrRights.Write)).LegitimateId);
            // A right is matched only if it holds the asked flag: Alice has Read|Write, so asking
            // for Delete gives null.
            Assert.Null(await _rights.GetLegitimateDataRight(_item, Alice, PsrRights.Delete));
            Assert.Null(await _rights.GetLegitimateDataRight(_item, Bob, PsrRights.Read));
            Assert.Equal(Developers, (await _rights.GetLegitimateDataRightCheckRoles(_item, Bob, PsrRights.Read)).LegitimateId);
            Assert.Equal(new[] { Alice, Developers }, await LegitimateIds(_rights.GetLegitimateDataRights(_item)));
            Assert.Equal(new[] { Alice, Carol, Developers }, await LegitimateIds(_rights.GetMultiLegitimateDataRights(new List<Guid> { _item, other })));
            // Only Alice's entry comes back from the administrator query, not the Developers role
            // entry.
            Assert.Equal(new[] { Alice }, (await _rights.GetDatabaseAdministratorDataRights(_item)).Select(r => r.LegitimateId));
        }

        [Fact]
        public async Task ReadsTemporalRightsAndLeavesOutDeletedLegitimates()
        {
            var role = await _alice.RoleManager.AddRole(new PsrRole { Name = "Temporary" + _item }, null, null);
            await _rights.AddLegitimateDataRight(_item, Alice, PsrRights.Read);
            await _rights.AddLegitimateDataRight(_item, role.Id, PsrRights.Read);
            var now = DateTime.Now;
            await _rights.UpdateLegitimateDataRightValidDate(_item, role.Id, now.AddDays(10), now.AddDays(20));
            // The role's right is valid from day 10 to day 20. The window now..+5 does not overlap
            // it, so only Alice's right is returned; the window +15..+30 overlaps it, so both are
            // returned.
            Assert.Equal(new[] { Alice }, await LegitimateIds(_rights.GetLegitimateDataRightsWithTemporalRights(_item, now, now.AddDays(5))));
            Assert.Equal(2, (await _rights.GetLegitimateDataRightsWithTemporalRights(_item, now.AddDays(15), now.AddDays(30))).Count());

            await _alice.RoleManager.DeleteRole(role);
            // The deleted role's row still exists, as the next lines show, but this query omits
            // it.
            Assert.Equal(new[] { Alice }, await LegitimateIds(_rights.GetLegitimateDataRightsWithoutDeleted(_item)));
            // A deleted legitimate's name comes back null unless showDeletedNames is set.
            Assert.Null((await _rights.GetLegitimateDataRights(_item)).Single(r => r.LegitimateId == role.Id).LegitimateName);
            Assert.Equal(role.Name, (await _rights.GetLegitimateDataRights(_item, showDeletedNames: true)).Single(r => r.LegitimateId == role.Id).LegitimateName);
        }

        [Fact]
        public async Task ChangesAndRemovesOneRight()
        {
            var seal = Guid.NewGuid();
            await _rights.AddLegitimateDataRight(_item, Bob, PsrRights.Read | PsrRights.Write);
            // Update replaces the whole flag set (Read|Write becomes Read|Delete), while Remove
            // clears only the named flag, leaving Delete.
            await _rights.UpdateLegitimateDataRight(_item, Bob, PsrRights.Read | PsrRights.Delete);
            await _rights.RemoveLegitimateDataRight(_item, Bob, PsrRights.Read);
            await _rights.UpdateLegitimateDataRightOwnerRight(_item, Bob, true);
            await _rights.UpdateLegitimateDataRightSecuredData(_item, Bob, true);
            await _rights.UpdateLegitimateSealId(_item, Bob, seal);
            await _rights.UpdateLegitimateDataRightKey(_item, Bob, new byte[] { 1, 2 });
            var right = (await _rights.GetLegitimateDataRights(_item)).Single();
            Assert.Equal(PsrRights.Delete, right.Rights);
            Assert.True(right.OwnerRight && right.SecuredData);
            Assert.Equal(seal, right.SealId);
            Assert.Equal(new byte[] { 1, 2 }, right.RightKey);

            // Clearing the last flag deletes the row itself, so the list is empty and a later
            // update on it fails.
            await _rights.RemoveLegitimateDataRight(_item, Bob, PsrRights.Delete);
            Assert.Empty(await _rights.GetLegitimateDataRights(_item));
            await Assert.ThrowsAsync<HttpRequestException>(() => _rights.UpdateLegitimateDataRight(_item, Bob, PsrRights.Read));
            // Adding a right for a legitimate id the server does not know also fails.
            await Assert.ThrowsAsync<HttpRequestException>(() => _rights.AddLegitimateDataRight(_item, Guid.NewGuid(), PsrRights.Read));
        }

        [Fact]
        public async Task BatchesAndRemovesAllExceptOwnUnitAndAll()
        {
            var items = new[] { Alice, Bob, Carol, Developers }.Select(id => new PsrBatchRightItem { DataId = _item, LegitimateId = id, Rights = PsrRights.Read }).ToList();
            await _rights.BatchUpdateRights(items);
            // A second batch for Bob replaces his Read with Write instead of adding to it.
            await _rights.BatchUpdateRights(new List<PsrBatchRightItem> { new PsrBatchRightItem { DataId = _item, LegitimateId = Bob, Rights = PsrRights.Write } });
            // PsrRights.None as the filter flag matches Bob's row whatever flags it holds.
            Assert.Equal(PsrRights.Write, (await _rights.GetLegitimateDataRight(_item, Bob, PsrRights.None)).Rights);

            // Bob keeps his own right and his role's; Alice is excluded by id.
            Assert.Null(await _bob.RightManager.RemoveAllLegitimateDataRightsExcept(_item, new List<Guid> { Alice }, true));
            // Carol is removed because she is neither excluded nor Bob or his role.
            Assert.Equal(new[] { Alice, Bob, Developers }, await LegitimateIds(_rights.GetLegitimateDataRights(_item)));
            // Only Bob's own entry goes; the Developers role entry stays.
            await _bob.RightManager.RemoveCurrentOrganisationUnitFromRights(_item);
            Assert.Equal(new[] { Alice, Developers }, await LegitimateIds(_rights.GetLegitimateDataRights(_item)));

            // The owner's right stays without allRights; with it the owner goes last and is returned.
            await _rights.UpdateLegitimateDataRightOwnerRight(_item, Alice, true);
            Assert.Null(await _rights.RemoveAllLegitimateDataRights(_item));
            Assert.Equal(new[] { Alice }, await LegitimateIds(_rights.GetLegitimateDataRights(_item)));
            Assert.Equal(Alice, await _rights.RemoveAllLegitimateDataRights(_item, true));
            Assert.Empty(await _rights.GetLegitimateDataRights(_item));
        }

        [Fact]
        public async Task CurrentConnectionRightsJoinOwnAndRoleRightsThatAreValid()
        {
            var other = Guid.NewGuid();
            await _rights.AddLegitimateDataRight(_item, Bob, PsrRights.Read);
            await _rights.AddLegitimateDataRight(_item, Developers, PsrRights.Write);
            await _rights.AddLegitimateDataRight(other, Bob, PsrRights.Delete);
            // Bob's right on the other item expired yesterday, so it adds nothing to his effective
            // rights.
            await _rights.UpdateLegitimateDataRightValidDate(other, Bob, null, DateTime.Now.AddDays(-1));
            Assert.Equal(PsrRights.Read | PsrRights.Write, await _bob.RightManager.GetCurrentConnectionDataRights(_item));
            // The list aligns with the input ids: direct Read plus role Write for _item, and null
            // for the item with only an expired right.
            Assert.Equal(new PsrRights?[] { PsrRights.Read | PsrRights.Write, null }, await _bob.RightManager.GetCurrentConnectionDataRightList(new List<Guid> { _item, other }));

            // checkRights refuses a caller without a right on the item.
            Assert.Equal(2, (await _bob.RightManager.GetLegitimateDataRights(_item, checkRights: true)).Count());
            // Bob's only right on the other item has expired, so checkRights refuses him there.
            await Assert.ThrowsAsync<HttpRequestException>(() => _bob.RightManager.GetLegitimateDataRights(other, checkRights: true));
        }

        [Fact]
        public async Task ReadsRoles()
        {
            var roles = _bob.RoleManager;
            Assert.Equal(new[] { Developers }, (await roles.GetRoleList(new PsrListFilter { SearchText = "develop" })).Select(r => r.Id));
            // The connection remembers the last search text. With false the filter comes back with
            // "develop", with true its SearchText is null.
            Assert.Equal("develop", (await roles.GetRoleListFilter(false)).SearchText);
            Assert.Null((await roles.GetRoleListFilter(true)).SearchText);
            Assert.Equal("Auditors", (await roles.GetRole(Auditors)).Name);
            Assert.Equal(new[] { Alice, Bob }, (await roles.GetUsersInRole(Developers)).Select(u => u.Id));
            Assert.Equal(new[] { Auditors }, (await roles.GetUserRoles(Carol)).Select(r => r.Id));
            Assert.True(await roles.HasRoleMasterKeyMode(Auditors));
            Assert.False(await roles.HasRoleMasterKeyMode(Developers));
            await _rights.AddLegitimateDataRight(_item, Bob, PsrRights.Read);
            await _rights.AddLegitimateDataRight(_item, Developers, PsrRights.Read);
            // Bob and Developers both hold rights on the item, but only the role id is returned.
            Assert.Equal(new[] { Developers }, await roles.GetRoleInvolvedOrganisationUnit(_item));
            await Assert.ThrowsAsync<HttpRequestException>(() => roles.GetRole(Guid.NewGuid()));
        }

        [Fact]
        public async Task AddsUpdatesAndDeletesRoles()
        {
            var roles = _alice.RoleManager;
            var name = "Role" + _item;
            var role = await roles.AddRole(new PsrRole { Name = name }, null, null);
            role.Name = name + "x";
            role.MasterKeyMode = true;
            await roles.UpdateRole(role);
            Assert.Equal(name + "x", (await roles.GetRole(role.Id)).Name);
            Assert.True(await roles.HasRoleMasterKeyMode(role.Id));
            // The creating user ends up as a member of the new role.
            Assert.Contains(Alice, (await roles.GetUsersInRole(role.Id)).Select(u => u.Id));

            await roles.DeleteRole(role);
            var filter = new PsrListFilter { SearchText = name };
            Assert.Empty(await roles.GetRoleList(filter));
            // A deleted role is hidden from the list unless IncludeDeleted is set.
            Assert.Single(await roles.GetRoleList(filter, new PsrBehaviours { IncludeDeleted = true }));
        }

        [Fact]
        public async Task ResolvesPendingTaskByRewrappingTheRightKey()
        {
            // Alice uses a known key pair so the test can wrap the right key for her and later
            // check the result.
            using var aliceKey = RSA.Create();
            using var roleKey = RSA.Create();
            var alice = _server.Connect(Alice, aliceKey.ExportPkcs8PrivateKey());
            var rightKey = RandomNumberGenerator.GetBytes(32);
            await alice.RightManager.AddLegitimateDataRight(_item, Alice, PsrRights.Read);
            await alice.RightManager.UpdateLegitimateDataRightKey(_item, Alice, aliceKey.Encrypt(rightKey, RSAEncryptionPadding.OaepSHA256));
            // The role is created with roleKey's public key, which is what the right key must be
            // wrapped with for the role.
            var role = await alice.RoleManager.AddRole(new PsrRole { Name = "Keyed" + _item }, roleKey.ExportSubjectPublicKeyInfo(), null);
            await alice.RightManager.AddLegitimateDataRight(_item, role.Id, PsrRights.Read);
            // Bob holds no right key on the item, so his addition queues no task.
            await _bob.RightManager.AddLegitimateDataRight(_item, Carol, PsrRights.Read);
            // Bob's connection sees no pending task for the item after his own addition.
            Assert.Empty(await _bob.PendingRightManager.GetPendingDataRightTasksByDataId(_item));

            await alice.PendingRightManager.ResolvePendingDataRightTasksByDataId(_item);
            var stored = (await alice.RightManager.GetLegitimateDataRight(_item, role.Id, PsrRights.Read)).RightKey;
            Assert.Equal(rightKey, roleKey.Decrypt(stored, RSAEncryptionPadding.OaepSHA256));
            Assert.Empty(await alice.PendingRightManager.GetPendingDataRightTasksByDataId(_item));
        }

        /// <summary>
        /// Next completes with the first event only, since later calls to TrySetResult are ignored.
        /// RunContinuationsAsynchronously keeps the awaiting test off the thread that raises the
        /// event. The 10-second WaitAsync turns a missing event into a TimeoutException instead of
        /// a hang. Every subscription must exist before the action that causes its event.
        /// </summary>
        private static Task<(object Sender, T Args)> Next<T>(Action<EventHandler<T>> subscribe)
        {
            var received = new TaskCompletionSource<(object, T)>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, args) => received.TrySetResult((sender, args)));
            return received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task ReceivesNotificationsCausedByAnotherConnection()
        {
            // Carol's connection only listens; every event it should receive is caused by Alice,
            // Bob or the operator calls.
            var events = _server.Connect(Carol).RealtimeEventManager;
            var roleChanged = Next<PsrRealtimeEventRoleChangedArgs>(handler => events.RoleChanged += handler);
            var containerChanged = Next<PsrRealtimeEventContainerChangedArgs>(handler => events.ContainerChanged += handler);
            var message = Next<PsrRealtimeEventServerMessageArgs>(handler => events.ServerMessageReceived += handler);
            var userChanged = Next<PsrRealtimeEventUserChangedArgs>(handler => events.UserChanged += handler);
            var groupChanged = Next<PsrRealtimeEventGroupChangedArgs>(handler => events.GroupChanged += handler);
            var bindingChanged = Next<PsrRealtimeEventDataBindingChangedArgs>(handler => events.DataBindingChanged += handler);

            var role = await _alice.RoleManager.AddRole(new PsrRole { Name = "Notified" + _item }, null, null);
            await _alice.RightManager.AddLegitimateDataRight(_item, Bob, PsrRights.Read);
            // The asserts expect both a container change and a server message carrying _item, with
            // the message text containing "bob".
            await _bob.RightManager.RequestDataRight(_item, PsrEntityObjectType.Container);
            using var operatorClient = new HttpClient();
            // These operator endpoints are posted with no body and trigger the user, group and
            // data binding events for Bob.
            foreach (var name in new[] { "UserChanged", "GroupChanged", "DataBindingChanged" })
            {
                (await operatorClient.PostAsync($"{_server.Address}operator/{name}/{Bob}", null)).EnsureSuccessStatusCode();
            }

            // The sender of the event is the event manager itself. Awaiting the completed task
            // twice yields the same result.
            Assert.Equal((events, role.Id), ((await roleChanged).Sender, (await roleChanged).Args.Id));
            Assert.Equal(_item, (await containerChanged).Args.Id);
            Assert.Equal(_item, (await message).Args.Id);
            Assert.Contains("bob", (await message).Args.Message);
            Assert.Equal(new[] { Bob, Bob, Bob }, new[] { (await userChanged).Args.Id, (await groupChanged).Args.Id, (await bindingChanged).Args.Id });
        }
    }
}
