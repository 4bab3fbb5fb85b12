/*
 * The calls to the server, one method per call the managers make, with the same names and
 * parameters. Each is one POST of its arguments as a JSON object to api/<call name>, with the
 * user id in the PsrUserId header; the answer is the result as JSON. A failed call throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PsrApi.Data;
using PsrApi.Data.Behaviours;
using PsrApi.Data.Enums;
using PsrApi.EntModels;
using PsrApi.Internals.InternalObjects;

namespace PsrApi.Internals
{
    /// <summary>
    /// Each public method names its call through nameof and packs its parameters into an anonymous
    /// object, so the JSON property names are the parameter names in camel case. The declared
    /// return type is the type the answer is read as. All methods funnel into Call over one
    /// HttpClient per instance, which fixes the base address and user header once and reuses them
    /// for every request.
    /// </summary>
    internal class PsrServiceClient
    {
        private readonly HttpClient _httpClient;

        internal PsrServiceClient(string serverAddress, Guid userId)
        {
            _httpClient = new HttpClient { BaseAddress = new Uri(new Uri(serverAddress), "api/") };
            // As a default header it goes with every request of this client; the Guid is written
            // in its hyphenated form.
            _httpClient.DefaultRequestHeaders.Add("PsrUserId", userId.ToString());
        }

        private async Task<T> Call<T>(string name, object arguments)
        {
            // PostAsJsonAsync uses the web defaults, so new { policyId } is sent as
            // {"policyId":"…"}, and enums go as numbers.
            var response = await _httpClient.PostAsJsonAsync(name, arguments);
            if (!response.IsSuccessStatusCode)
            {
                // The body text and status code are both kept in the exception, so the server's
                // error reason reaches the caller.
                throw new HttpRequestException(name + ": " + await response.Content.ReadAsStringAsync(), null, response.StatusCode);
            }
            // Calls without a result use object and drop what comes back. The body must still be
            // valid JSON, since an empty body fails to parse.
            return await response.Content.ReadFromJsonAsync<T>();
        }

        public Task<PsrPolicy> GetPolicy(Guid policyId)
        {
            return Call<PsrPolicy>(nameof(GetPolicy), new { policyId });
        }

        public Task<IList<PsrPolicy>> GetPolicies()
        {
            // The empty anonymous object is sent as {}.
            return Call<IList<PsrPolicy>>(nameof(GetPolicies), new { });
        }

        public Task<PsrPolicy> GetCategoryPolicy(PsrPolicyCategory category)
        {
            return Call<PsrPolicy>(nameof(GetCategoryPolicy), new { category });
        }

        public Task<PsrDataRight> GetLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return Call<PsrDataRight>(nameof(GetLegitimateDataRight), new { dataId, legitimateId, rights });
        }

        public Task<IEnumerable<PsrDataRight>> GetLegitimateDataRights(Guid dataId, bool checkRights, bool showDeletedNames)
        {
            return Call<IEnumerable<PsrDataRight>>(nameof(GetLegitimateDataRights), new { dataId, checkRights, showDeletedNames });
        }

        public Task<IEnumerable<PsrDataRight>> GetMultiLegitimateDataRights(List<Guid> dataIds, bool checkRights, bool showDeletedNames)
        {
            return Call<IEnumerable<PsrDataRight>>(nameof(GetMultiLegitimateDataRights), new { dataIds, checkRights, showDeletedNames });
        }

        public Task UpdateLegitimateDataRightKey(Guid dataId, Guid legitimateId, byte[] rightKey)
        {
            return Call<object>(nameof(UpdateLegitimateDataRightKey), new { dataId, legitimateId, rightKey });
        }

        public Task RemoveCurrentOrganisationUnitFromRights(Guid dataId)
        {
            return Call<object>(nameof(RemoveCurrentOrganisationUnitFromRights), new { dataId });
        }

        public Task AddLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            // The flags go as their number, for example Read | Write as 3.
            return Call<object>(nameof(AddLegitimateDataRight), new { dataId, legitimateId, rights });
        }

        public Task UpdateLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return Call<object>(nameof(UpdateLegitimateDataRight), new { dataId, legitimateId, rights });
        }

        /// <summary>
        /// A JSON null in the answer gives null here.
        /// </summary>
        public Task<Guid?> RemoveAllLegitimateDataRights(Guid dataId, bool allRights)
        {
            return Call<Guid?>(nameof(RemoveAllLegitimateDataRights), new { dataId, allRights });
        }

        public Task UpdateLegitimateDataRightOwnerRight(Guid dataId, Guid legitimateId, bool ownerRight)
        {
            return Call<object>(nameof(UpdateLegitimateDataRightOwnerRight), new { dataId, legitimateId, ownerRight });
        }

        public Task UpdateLegitimateDataRightSecuredData(Guid dataId, Guid legitimateId, bool secured)
        {
            return Call<object>(nameof(UpdateLegitimateDataRightSecuredData), new { dataId, legitimateId, secured });
        }

        public Task RemoveLegitimateDataRight(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return Call<object>(nameof(RemoveLegitimateDataRight), new { dataId, legitimateId, rights });
        }

        /// <summary>
        /// A null date goes as JSON null, and a set date as an ISO 8601 string.
        /// </summary>
        public Task UpdateLegitimateDataRightValidDate(Guid dataId, Guid legitimateId, DateTime? validFrom, DateTime? validTo)
        {
            return Call<object>(nameof(UpdateLegitimateDataRightValidDate), new { dataId, legitimateId, validFrom, validTo });
        }

        public Task UpdateLegitimateSealId(Guid dataId, Guid legitimateId, Guid? sealId)
        {
            return Call<object>(nameof(UpdateLegitimateSealId), new { dataId, legitimateId, sealId });
        }

        public Task BatchUpdateRights(List<PsrBatchRightItem> items)
        {
            return Call<object>(nameof(BatchUpdateRights), new { items });
        }

        public Task<PsrRights?> GetCurrentConnectionDataRights(Guid dataId)
        {
            // Null means the answer was JSON null; otherwise it holds the flags number, for
            // example 5 for Read | Delete.
            return Call<PsrRights?>(nameof(GetCurrentConnectionDataRights), new { dataId });
        }

        public Task<List<PsrRights?>> GetCurrentConnectionDataRightList(List<Guid> dataIds)
        {
            return Call<List<PsrRights?>>(nameof(GetCurrentConnectionDataRightList), new { dataIds });
        }

        public Task<IEnumerable<PsrDataRight>> GetLegitimateDataRightsWithTemporalRights(Guid dataId, DateTime validFrom, DateTime validTo)
        {
            return Call<IEnumerable<PsrDataRight>>(nameof(GetLegitimateDataRightsWithTemporalRights), new { dataId, validFrom, validTo });
        }

        public Task<IEnumerable<PsrDataRight>> GetLegitimateDataRightsWithoutDeleted(Guid dataId)
        {
            return Call<IEnumerable<PsrDataRight>>(nameof(GetLegitimateDataRightsWithoutDeleted), new { dataId });
        }

        public Task<PsrDataRight> GetLegitimateDataRightCheckRoles(Guid dataId, Guid legitimateId, PsrRights rights)
        {
            return Call<PsrDataRight>(nameof(GetLegitimateDataRightCheckRoles), new { dataId, legitimateId, rights });
        }

        public Task RequestDataRight(Guid dataId, PsrEntityObjectType type)
        {
            return Call<object>(nameof(RequestDataRight), new { dataId, type });
        }

        public Task<List<PsrDataRight>> GetDatabaseAdministratorDataRights(Guid dataId)
        {
            return Call<List<PsrDataRight>>(nameof(GetDatabaseAdministratorDataRights), new { dataId });
        }

        public Task<Guid?> RemoveAllLegitimateDataRightsExcept(Guid dataId, List<Guid> excludedLegitimateIds, bool excludeCurrentUserOrRoleRight)
        {
            return Call<Guid?>(nameof(RemoveAllLegitimateDataRightsExcept), new { dataId, excludedLegitimateIds, excludeCurrentUserOrRoleRight });
        }

        /// <summary>
        /// The parameter name spelled behaviors becomes the JSON property "behaviors", and the
        /// receiving side must match that name.
        /// </summary>
        public Task<IEnumerable<PsrRole>> GetRoleList(PsrListFilter filter, PsrBehaviours behaviors)
        {
            return Call<IEnumerable<PsrRole>>(nameof(GetRoleList), new { filter, behaviors });
        }

        public Task<PsrListFilter> GetRoleListFilter(bool defaultFilter)
        {
            return Call<PsrListFilter>(nameof(GetRoleListFilter), new { defaultFilter });
        }

        public Task<IList<PsrOrganisationUnitUser>> GetUsersInRole(Guid roleId)
        {
            return Call<IList<PsrOrganisationUnitUser>>(nameof(GetUsersInRole), new { roleId });
        }

        public Task<PsrRole> GetRole(Guid roleId)
        {
            return Call<PsrRole>(nameof(GetRole), new { roleId });
        }

        public Task<IList<PsrRole>> GetUserRoles(Guid userId)
        {
            return Call<IList<PsrRole>>(nameof(GetUserRoles), new { userId });
        }

        public Task DeleteRole(PsrRole role)
        {
            return Call<object>(nameof(DeleteRole), new { role });
        }

        /// <summary>
        /// The byte arrays go as base64 strings, and a null encryptedRolePrivateKey, as the example
        /// passes, goes as null.
        /// </summary>
        public Task<PsrRole> AddRole(PsrRole role, byte[] publicKey, byte[] encryptedRolePrivateKey)
        {
            return Call<PsrRole>(nameof(AddRole), new { role, publicKey, encryptedRolePrivateKey });
        }

        public Task UpdateRole(PsrRole role)
        {
            return Call<object>(nameof(UpdateRole), new { role });
        }

        public Task<bool> HasRoleMasterKeyMode(Guid id)
        {
            return Call<bool>(nameof(HasRoleMasterKeyMode), new { id });
        }

        public Task<IList<Guid>> GetRoleInvolvedOrganisationUnit(Guid dataId)
        {
            return Call<IList<Guid>>(nameof(GetRoleInvolvedOrganisationUnit), new { dataId });
        }

        public Task<IEnumerable<PendingDataRightTask>> GetPendingDataRightTasksByDataId(Guid dataId)
        {
            // The polymorphism attributes on PendingDataRightTask make the reader honour the
            // "$type" discriminator, so "encryptRightKey" entries come back as
            // PendingDataRightTaskEncryptRightKey with their key fields.
            return Call<IEnumerable<PendingDataRightTask>>(nameof(GetPendingDataRightTasksByDataId), new { dataId });
        }

        public Task ResolvePendingDataRightTasks(List<PendingDataRightTask> tasks)
        {
            // The list's element type is the attributed base, so each derived task is written with
            // its "$type" and all of its fields, including EncryptedRightKeyForLegitimate.
            return Call<object>(nameof(ResolvePendingDataRightTasks), new { tasks });
        }
    }
}
