/*
 * The data of the server stand-in, held in memory: seed users, roles and policies, and the rights,
 * pending tasks and last role filters that calls create. Each public method is one call of
 * PsrServiceClient, with its name and parameters, worked for the user in CallerId. An unknown id
 * throws, which the host answers as an error. Changes are pushed to the open realtime connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using PsrApi.Data;
using PsrApi.Data.Behaviours;
using PsrApi.Data.Enums;
using PsrApi.EntModels;
using PsrApi.Internals.InternalObjects;

namespace PsrServer
{
    /// <summary>
    /// Users, roles and policies are read once from the seed file's arrays, while rights, tasks and
    /// filters start empty, so nothing outlives the process. The two subclasses add key and
    /// membership fields that only the store reads. Each call method expects the caller to hold the
    /// store's lock and to have set CallerId, as the host does. The listener list has its own lock
    /// because Listen, Unlisten and the operator Push run outside the store lock. Most rights
    /// changes end in Update or RemoveRights, which push ContainerChanged for the data item.
    /// </summary>
    public class User : PsrOrganisationUnitUser
    {
        public byte[] PublicKey { get; set; }
        public bool IsAdministrator { get; set; }
    }

    public class Role : PsrRole
    {
        public List<Guid> UserIds { get; set; } = new List<Guid>();
        public byte[] PublicKey { get; set; }
        public byte[] EncryptedPrivateKey { get; set; }
        public bool Deleted { get; set; }
    }

    public class PsrStore
    {
        private readonly List<User> _users;
        private readonly List<Role> _roles;
        private readonly List<PsrPolicy> _policies;
        private readonly List<PsrDataRight> _rights = new List<PsrDataRight>();
        private readonly List<(Guid UserId, PendingDataRightTaskEncryptRightKey Task)> _tasks = new List<(Guid, PendingDataRightTaskEncryptRightKey)>();
        private readonly Dictionary<Guid, PsrListFilter> _lastFilters = new Dictionary<Guid, PsrListFilter>();
        private readonly List<Channel<string>> _listeners = new List<Channel<string>>();

        public PsrStore(string seedPath)
        {
            var seed = JsonNode.Parse(File.ReadAllText(seedPath));
            _users = seed["users"].Deserialize<List<User>>(JsonSerializerOptions.Web);
            _roles = seed["roles"].Deserialize<List<Role>>(JsonSerializerOptions.Web);
            _policies = seed["policies"].Deserialize<List<PsrPolicy>>(JsonSerializerOptions.Web);
        }

        internal Guid CallerId { get; set; }

        #region policies

        public PsrPolicy GetPolicy(Guid policyId)
        {
            return _policies.FirstOrDefault(p => p.Id == policyId) ?? throw new KeyNotFoundException("unknown policy " + policyId);
        }

        public IList<PsrPolicy> GetPolicies()
        {
            return _policies;
        }

        public PsrPolicy GetCategoryPolicy(PsrPolicyCategory category)
        {
            return _policies.FirstOrDefault(p => p.Category == category) ?? throw new KeyNotFoundException("no policy of category " + category);
        }

        #endregion

        #region rights

        public PsrDataRight GetLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return FindRight(dataId, new List<Guid> { legitimateId }, rights);
        }

        public PsrDataRight GetLegitimateDataRightCheckRoles(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return FindRight(dataId, WithRoles(legitimateId), rights);
        }

        public IEnumerable<PsrDataRight> GetLegitimateDataRights(Guid dataId, bool checkRights, bool showDeletedNames)
        {
            if (checkRights && GetCurrentConnectionDataRights(dataId) == null)
            {
                throw new UnauthorizedAccessException("no right on " + dataId);
            }
            return Rights(dataId, showDeletedNames).ToList();
        }

        public IEnumerable<PsrDataRight> GetMultiLegitimateDataRights(List<Guid> dataIds, bool checkRights, bool showDeletedNames)
        {
            return dataIds.SelectMany(dataId => GetLegitimateDataRights(dataId, checkRights, showDeletedNames)).ToList();
        }

        public IEnumerable<PsrDataRight> GetLegitimateDataRightsWithTemporalRights(Guid dataId, DateTime validFrom, DateTime validTo)
        {
            // Rights valid at some time between validFrom and validTo; a missing date is open.
            return Rights(dataId, true).Where(r => !(r.ValidFrom > validTo) && !(r.ValidTo < validFrom)).ToList();
        }

        public IEnumerable<PsrDataRight> GetLegitimateDataRightsWithoutDeleted(Guid dataId)
        {
            return Rights(dataId, true).Where(r => !Legitimate(r.LegitimateId).Deleted).ToList();
        }

        public List<PsrDataRight> GetDatabaseAdministratorDataRights(Guid dataId)
        {
            return Rights(dataId, true).Where(r => _users.Any(u => u.Id == r.LegitimateId && u.IsAdministrator)).ToList();
        }

        public void AddLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            var legitimate = Legitimate(legitimateId);
            if (_rights.Any(r => r.DataId == dataId && r.LegitimateId == legitimateId))
            {
                throw new InvalidOperationException($"{legitimateId} holds a right on {dataId} already");
            }
            _rights.Add(new PsrDataRight { DataId = dataId, LegitimateId = legitimateId, Rights = rights });
            // The adder re-wraps its own right key for the new legitimate later.
            var adderKey = _rights.FirstOrDefault(r => r.DataId == dataId && r.LegitimateId == CallerId)?.RightKey;
            if (adderKey != null && legitimate.PublicKey != null)
            {
                _tasks.Add((CallerId, new PendingDataRightTaskEncryptRightKey { DataId = dataId, LegitimateId = legitimateId, EncryptedRightKeyForCurrentUser = adderKey, LegitimatePublicKey = legitimate.PublicKey }));
            }
            Push("ContainerChanged", new PsrRealtimeEventContainerChangedArgs { Id = dataId });
        }

        public void UpdateLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            Update(dataId, legitimateId, r => r.Rights = rights);
        }

        public void UpdateLegitimateDataRightKey(Guid dataId, Guid legitimateId, byte[] rightKey)
        {
            Update(dataId, legitimateId, r => r.RightKey = rightKey);
        }

        public void UpdateLegitimateDataRightOwnerRight(Guid dataId, Guid legitimateId, bool ownerRight)
        {
            Update(dataId, legitimateId, r => r.OwnerRight = ownerRight);
        }

        public void UpdateLegitimateDataRightSecuredData(Guid dataId, Guid legitimateId, bool secured)
        {
            Update(dataId, legitimateId, r => r.SecuredData = secured);
        }

        public void UpdateLegitimateDataRightValidDate(Guid dataId, Guid legitimateId, DateTime? validFrom, DateTime? validTo)
        {
            Update(dataId, legitimateId, r =>
            {
                r.ValidFrom = validFrom;
                r.ValidTo = validTo;
            });
        }

        public void UpdateLegitimateSealId(Guid dataId, Guid legitimateId, Guid? sealId)
        {
            Update(dataId, legitimateId, r => r.SealId = sealId);
        }

        public void RemoveLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            // Takes the given flags away; a right left without flags is removed.
            Update(dataId, legitimateId, r =>
            {
                r.Rights &= ~rights;
                if (r.Rights == PsrRights.None)
                {
                    _rights.Remove(r);
                }
            });
        }

        public void RemoveCurrentOrganisationUnitFromRights(Guid dataId)
        {
            Update(dataId, CallerId, r => _rights.Remove(r));
        }

        public void BatchUpdateRights(List<PsrBatchRightItem> items)
        {
            foreach (var item in items)
            {
                if (_rights.Any(r => r.DataId == item.DataId && r.LegitimateId == item.LegitimateId))
                {
                    UpdateLegitimateDataRight(item.DataId, item.LegitimateId, item.Rights);
                }
                else
                {
                    AddLegitimateDataRight(item.DataId, item.LegitimateId, item.Rights);
                }
            }
        }

        public Guid? RemoveAllLegitimateDataRights(Guid dataId, bool allRights)
        {
            // Owner rights stay unless allRights is set.
            return RemoveRights(dataId, r => allRights || !r.OwnerRight);
        }

        public Guid? RemoveAllLegitimateDataRightsExcept(Guid dataId, List<Guid> excludedLegitimateIds, bool excludeCurrentUserOrRoleRight)
        {
            var kept = excludeCurrentUserOrRoleRight ? excludedLegitimateIds.Concat(WithRoles(CallerId)).ToList() : excludedLegitimateIds;
            return RemoveRights(dataId, r => !kept.Contains(r.LegitimateId));
        }

        public void RequestDataRight(Guid dataId, PsrEntityObjectType type)
        {
            var message = $"{Legitimate(CallerId).Name} requests a right on {type} {dataId}";
            Push("ServerMessageReceived", new PsrRealtimeEventServerMessageArgs { Id = dataId, Message = message });
        }

        public PsrRights? GetCurrentConnectionDataRights(Guid dataId)
        {
            // The caller's own rights and those of its roles that are valid now, joined.
            var now = DateTime.Now;
            var legitimates = WithRoles(CallerId);
            var held = _rights.Where(r => r.DataId == dataId && legitimates.Contains(r.LegitimateId) && !(r.ValidFrom > now) && !(r.ValidTo < now)).ToList();
            return held.Count == 0 ? null : held.Aggregate(PsrRights.None, (rights, r) => rights | r.Rights);
        }

        public List<PsrRights?> GetCurrentConnectionDataRightList(List<Guid> dataIds)
        {
            return dataIds.Select(GetCurrentConnectionDataRights).ToList();
        }

        #endregion

        #region roles

        public IEnumerable<PsrRole> GetRoleList(PsrListFilter filter, PsrBehaviours behaviors)
        {
            _lastFilters[CallerId] = filter;
            return _roles.Where(r => (!r.Deleted || behaviors?.IncludeDeleted == true) && r.Name.Contains(filter.SearchText ?? "", StringComparison.OrdinalIgnoreCase)).ToList<PsrRole>();
        }

        public PsrListFilter GetRoleListFilter(bool defaultFilter)
        {
            return !defaultFilter && _lastFilters.TryGetValue(CallerId, out var filter) ? filter : new PsrListFilter();
        }

        public PsrRole GetRole(Guid roleId)
        {
            return _roles.FirstOrDefault(r => r.Id == roleId) ?? throw new KeyNotFoundException("unknown role " + roleId);
        }

        public IList<PsrOrganisationUnitUser> GetUsersInRole(Guid roleId)
        {
            var role = (Role)GetRole(roleId);
            return _users.Where(u => role.UserIds.Contains(u.Id)).ToList<PsrOrganisationUnitUser>();
        }

        public IList<PsrRole> GetUserRoles(Guid userId)
        {
            if (!_users.Any(u => u.Id == userId))
            {
                throw new KeyNotFoundException("unknown user " + userId);
            }
            return _roles.Where(r => !r.Deleted && r.UserIds.Contains(userId)).ToList<PsrRole>();
        }

        public bool HasRoleMasterKeyMode(Guid id)
        {
            return GetRole(id).MasterKeyMode;
        }

        public IList<Guid> GetRoleInvolvedOrganisationUnit(Guid dataId)
        {
            return _rights.Where(r => r.DataId == dataId && _roles.Any(role => role.Id == r.LegitimateId)).Select(r => r.LegitimateId).ToList();
        }

        public PsrRole AddRole(PsrRole role, byte[] publicKey, byte[] encryptedRolePrivateKey)
        {
            // The private key comes encrypted for the adding user, who becomes the role's user.
            var added = new Role { Id = role.Id == Guid.Empty ? Guid.NewGuid() : role.Id, Name = role.Name, MasterKeyMode = role.MasterKeyMode, PublicKey = publicKey, EncryptedPrivateKey = encryptedRolePrivateKey };
            added.UserIds.Add(CallerId);
            _roles.Add(added);
            Push("RoleChanged", new PsrRealtimeEventRoleChangedArgs { Id = added.Id });
            return added;
        }

        public void UpdateRole(PsrRole role)
        {
            var stored = GetRole(role.Id);
            stored.Name = role.Name;
            stored.MasterKeyMode = role.MasterKeyMode;
            Push("RoleChanged", new PsrRealtimeEventRoleChangedArgs { Id = role.Id });
        }

        public void DeleteRole(PsrRole role)
        {
            // A deleted role is kept so that its rights still name it (see showDeletedNames).
            ((Role)GetRole(role.Id)).Deleted = true;
            Push("RoleChanged", new PsrRealtimeEventRoleChangedArgs { Id = role.Id });
        }

        #endregion

        #region pending tasks

        public IEnumerable<PendingDataRightTask> GetPendingDataRightTasksByDataId(Guid dataId)
        {
            return _tasks.Where(t => t.UserId == CallerId && t.Task.DataId == dataId).Select(t => t.Task).ToList<PendingDataRightTask>();
        }

        public void ResolvePendingDataRightTasks(List<PendingDataRightTask> tasks)
        {
            foreach (var task in tasks.OfType<PendingDataRightTaskEncryptRightKey>())
            {
                Update(task.DataId, task.LegitimateId, r => r.RightKey = task.EncryptedRightKeyForLegitimate);
                _tasks.RemoveAll(t => t.UserId == CallerId && t.Task.DataId == task.DataId && t.Task.LegitimateId == task.LegitimateId);
            }
        }

        #endregion

        #region realtime

        internal Channel<string> Listen()
        {
            var channel = Channel.CreateUnbounded<string>();
            lock (_listeners)
            {
                _listeners.Add(channel);
            }
            return channel;
        }

        internal void Unlisten(Channel<string> channel)
        {
            lock (_listeners)
            {
                _listeners.Remove(channel);
            }
        }

        internal void Push(string name, PsrRealtimeEventArgs args)
        {
            var line = name + " " + JsonSerializer.Serialize<object>(args, JsonSerializerOptions.Web);
            lock (_listeners)
            {
                _listeners.ForEach(l => l.Writer.TryWrite(line));
            }
        }

        #endregion

        #region helpers

        private (string Name, byte[] PublicKey, bool Deleted) Legitimate(Guid id)
        {
            var user = _users.FirstOrDefault(u => u.Id == id);
            if (user != null)
            {
                return (user.Name, user.PublicKey, false);
            }
            var role = (Role)GetRole(id);
            return (role.Name, role.PublicKey, role.Deleted);
        }

        private List<Guid> WithRoles(Guid userId)
        {
            return _roles.Where(r => !r.Deleted && r.UserIds.Contains(userId)).Select(r => r.Id).Prepend(userId).ToList();
        }

        private IEnumerable<PsrDataRight> Rights(Guid dataId, bool showDeletedNames)
        {
            // Names are filled as the rights are read; a deleted legitimate's only when asked.
            foreach (var right in _rights.Where(r => r.DataId == dataId))
            {
                var legitimate = Legitimate(right.LegitimateId);
                right.LegitimateName = legitimate.Deleted && !showDeletedNames ? null : legitimate.Name;
                yield return right;
            }
        }

        private PsrDataRight FindRight(Guid dataId, List<Guid> legitimates, PsrRights rights)
        {
            // The first legitimate in the list that holds all the asked rights, else null.
            return Rights(dataId, true).Where(r => legitimates.Contains(r.LegitimateId) && r.Rights.HasFlag(rights)).OrderBy(r => legitimates.IndexOf(r.LegitimateId)).FirstOrDefault();
        }

        private void Update(Guid dataId, Guid legitimateId, Action<PsrDataRight> change)
        {
            var right = _rights.FirstOrDefault(r => r.DataId == dataId && r.LegitimateId == legitimateId) ?? throw new KeyNotFoundException($"no right of {legitimateId} on {dataId}");
            change(right);
            Push("ContainerChanged", new PsrRealtimeEventContainerChangedArgs { Id = dataId });
        }

        private Guid? RemoveRights(Guid dataId, Func<PsrDataRight, bool> removed)
        {
            var removing = _rights.Where(r => r.DataId == dataId && removed(r)).ToList();
            _rights.RemoveAll(removing.Contains);
            Push("ContainerChanged", new PsrRealtimeEventContainerChangedArgs { Id = dataId });
            // When the last legitimate is gone, the governing one (its owner, if any) is returned.
            return _rights.Any(r => r.DataId == dataId) ? null : removing.FirstOrDefault(r => r.OwnerRight)?.LegitimateId;
        }

        #endregion
    }
}
