/*
 * Exposes policy lookups by id, as a full list and by category. Each is a direct pass-through to
 * the service client, and its task is returned without being awaited.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PsrApi.Data;
using PsrApi.Data.Enums;

namespace PsrApi.Managers
{
    public class PolicyManager : BaseManager
    {
        internal PolicyManager(PsrApi psrApi) : base(psrApi)
        {
        }

        #region api calls

        public Task<PsrPolicy> GetPolicy(Guid policyId)
        {
            return _psrApi.ServiceClient.GetPolicy(policyId);
        }

        public Task<IList<PsrPolicy>> GetPolicies()
        {
            return _psrApi.ServiceClient.GetPolicies();
        }

        public Task<PsrPolicy> GetCategoryPolicy(PsrPolicyCategory category)
        {
            return _psrApi.ServiceClient.GetCategoryPolicy(category);
        }

        #endregion
    }
}
