/*
 * Completes the current user's part of pending data-right tasks for one data item.
 * ResolvePendingDataRightTasksByDataId fetches the tasks from the server, fills in the missing
 * encrypted key on each key-encryption task, then sends the whole list back to be resolved. The
 * fill step must finish before the resolve call, because the same task objects are what get sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PsrApi.Internals;
using PsrApi.Internals.InternalObjects;

namespace PsrApi.Managers
{
    public class PendingRightManager : BaseManager
    {
        private readonly UserKeyManager _userKeyManager;

        internal PendingRightManager(PsrApi psrApi, UserKeyManager userKeyManager) : base(psrApi)
        {
            _userKeyManager = userKeyManager;
        }

        public async Task ResolvePendingDataRightTasksByDataId(Guid dataId)
        {
            // ToList keeps a single list, so the keys written into its task objects are the ones
            // sent to the server.
            var tasks = (await GetPendingDataRightTasksByDataId(dataId)).ToList();
            foreach (var task in tasks.OfType<PendingDataRightTaskEncryptRightKey>())
            {
                // Re-wraps the right key: it is decrypted with the current user's key, then
                // encrypted under the legitimate's public key. Tasks of other types are sent back
                // unchanged.
                var rightKey = _userKeyManager.DecryptRightKeyWithCurrentUserKey(task.EncryptedRightKeyForCurrentUser);
                task.EncryptedRightKeyForLegitimate = _userKeyManager.EncryptDataRightKey(rightKey, task.LegitimatePublicKey);
            }
            await ResolvePendingDataRights(tasks);
        }

        #region Calls to PsrServiceClient
        internal Task<IEnumerable<PendingDataRightTask>> GetPendingDataRightTasksByDataId(Guid dataId)
        {
            return _psrApi.ServiceClient.GetPendingDataRightTasksByDataId(dataId);
        }

        internal Task ResolvePendingDataRights(List<PendingDataRightTask> tasks)
        {
            return _psrApi.ServiceClient.ResolvePendingDataRightTasks(tasks);
        }
        #endregion
    }
}
