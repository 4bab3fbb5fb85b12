/*
 * Gives callers the server operations on data rights. These cover reading which legitimates hold
 * which rights on a data item, adding, changing and removing those rights, and reading the current
 * connection's own rights. Each method forwards its arguments unchanged to the same-named service
 * client call and returns that task without awaiting it, so results and failures come from the
 * server call.
 */
using System;
using System.Collections.Generic;
using PsrApi.Data;
using PsrApi.Data.Enums;
using System.Threading.Tasks;
using PsrApi.Internals;
using PsrApi.Internals.InternalObjects;

namespace PsrApi.Managers
{
    public class RightManager : BaseManager
    {
        internal RightManager(PsrApi psrApi) : base(psrApi)
        {
        }

        #region api calls

        /// <summary>
        /// The rights value is forwarded as given along with the data and legitimate ids.
        /// </summary>
        public Task<PsrDataRight> GetLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return _psrApi.ServiceClient.GetLegitimateDataRight(dataId, legitimateId, rights);
        }

        /// <summary>
        /// checkRights and showDeletedNames default to false and are forwarded as given.
        /// </summary>
        public Task<IEnumerable<PsrDataRight>> GetLegitimateDataRights(Guid dataId, bool checkRights = false, bool showDeletedNames = false)
        {
            return _psrApi.ServiceClient.GetLegitimateDataRights(dataId, checkRights, showDeletedNames);
        }
        /// <summary>
        /// Covers several data ids in one server call instead of one call per id, with the same two
        /// flags as the single-id version.
        /// </summary>
        public Task<IEnumerable<PsrDataRight>> GetMultiLegitimateDataRights(List<Guid> dataIds, bool checkRights = false, bool showDeletedNames = false)
        {
            return _psrApi.ServiceClient.GetMultiLegitimateDataRights(dataIds, checkRights, showDeletedNames);
        }

        /// <summary>
        /// The right key bytes are sent as given; this manager neither encrypts nor checks them.
        /// </summary>
        public Task UpdateLegitimateDataRightKey(Guid dataId, Guid legitimateId, byte[] rightKey)
        {
            return _psrApi.ServiceClient.UpdateLegitimateDataRightKey(dataId, legitimateId, rightKey);
        }
        public Task RemoveCurrentOrganisationUnitFromRights(Guid dataId)
        {
            return _psrApi.ServiceClient.RemoveCurrentOrganisationUnitFromRights(dataId);
        }

        public Task AddLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return _psrApi.ServiceClient.AddLegitimateDataRight(dataId, legitimateId, rights);
        }

        public Task UpdateLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return _psrApi.ServiceClient.UpdateLegitimateDataRight(dataId, legitimateId, rights);
        }

        /// <returns>
        /// Id of the governing legitimate when removing the last legitimate (if there was one else null);
        /// </returns>
        public Task<Guid?> RemoveAllLegitimateDataRights(Guid dataId, bool allRights = false)
        {
            return _psrApi.ServiceClient.RemoveAllLegitimateDataRights(dataId, allRights);
        }

        public Task UpdateLegitimateDataRightOwnerRight(Guid dataId, Guid legitimateId, bool ownerRight)
        {
            return _psrApi.ServiceClient.UpdateLegitimateDataRightOwnerRight(dataId, legitimateId, ownerRight);
        }

        public Task UpdateLegitimateDataRightSecuredData(Guid dataId, Guid legitimateId, bool secured)
        {
            return _psrApi.ServiceClient.UpdateLegitimateDataRightSecuredData(dataId, legitimateId, secured);
        }

        public Task RemoveLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return _psrApi.ServiceClient.RemoveLegitimateDataRight(dataId, legitimateId, rights);
        }

        /// <summary>
        /// A null validFrom or validTo is forwarded as null.
        /// </summary>
        public Task UpdateLegitimateDataRightValidDate(Guid dataId, Guid legitimateId, DateTime? validFrom, DateTime? validTo)
        {
            return _psrApi.ServiceClient.UpdateLegitimateDataRightValidDate(dataId, legitimateId, validFrom, validTo);
        }


        public Task UpdateLegitimateSealId(Guid dataId, Guid legitimateId, Guid? sealId)
        {
            return _psrApi.ServiceClient.UpdateLegitimateSealId(dataId, legitimateId, sealId);
        }

        /// <summary>
        /// All items go to the server in one call, and the list is handed over as is.
        /// </summary>
        public Task BatchUpdateRights(List<PsrBatchRightItem> items)
        {
            return _psrApi.ServiceClient.BatchUpdateRights(items);
        }

        public Task<PsrRights?> GetCurrentConnectionDataRights(Guid dataId)
        {
            return _psrApi.ServiceClient.GetCurrentConnectionDataRights(dataId);
        }

        public Task<List<PsrRights?>> GetCurrentConnectionDataRightList(List<Guid> dataIds)
        {
            return _psrApi.ServiceClient.GetCurrentConnectionDataRightList(dataIds);
        }

        /// <summary>
        /// validFrom and validTo are required here, unlike the nullable dates of
        /// UpdateLegitimateDataRightValidDate.
        /// </summary>
        public Task<IEnumerable<PsrDataRight>> GetLegitimateDataRightsWithTemporalRights(Guid dataId, DateTime validFrom, DateTime validTo)
        {
            return _psrApi.ServiceClient.GetLegitimateDataRightsWithTemporalRights(dataId, validFrom, validTo);
        }

        public Task<IEnumerable<PsrDataRight>> GetLegitimateDataRightsWithoutDeleted(Guid dataId)
        {
            return _psrApi.ServiceClient.GetLegitimateDataRightsWithoutDeleted(dataId);
        }

        public Task<PsrDataRight> GetLegitimateDataRightCheckRoles(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return _psrApi.ServiceClient.GetLegitimateDataRightCheckRoles(dataId, legitimateId, rights);
        }

        public Task RequestDataRight(Guid dataId, PsrEntityObjectType type)
        {
            return _psrApi.ServiceClient.RequestDataRight(dataId, type);
        }

        public Task<List<PsrDataRight>> GetDatabaseAdministratorDataRights(Guid dataId)
        {
            return _psrApi.ServiceClient.GetDatabaseAdministratorDataRights(dataId);
        }

        /// <summary>
        /// Returns a Guid? like RemoveAllLegitimateDataRights. The excluded ids and the flag for
        /// the current user's or role's right are forwarded as given.
        /// </summary>
        public Task<Guid?> RemoveAllLegitimateDataRightsExcept(Guid dataId, List<Guid> excludedLegitimateIds, bool excludeCurrentUserOrRoleRight)
        {
            return _psrApi.ServiceClient.RemoveAllLegitimateDataRightsExcept(dataId, excludedLegitimateIds, excludeCurrentUserOrRoleRight);
        }

        #endregion
    }
}
