/*
 * Role operations on the server: listing roles through a filter, reading a role, its users and a
 * user's roles, adding, updating and deleting roles, and two lookups by id. Every method passes
 * its arguments to the same-named service client call and returns that task without awaiting it.
 */
using System;
using System.Collections.Generic;
using PsrApi.Data;
using PsrApi.Data.Behaviours;
using System.Threading.Tasks;
using PsrApi.EntModels;
using PsrApi.Internals;
using PsrApi.Internals.InternalObjects;

namespace PsrApi.Managers
{
    public class RoleManager : BaseManager
    {
        internal RoleManager(PsrApi psrApi) : base(psrApi)
        {
        }

        #region api calls

        /// <summary>
        /// When omitted, behaviors defaults to null and is forwarded as null.
        /// </summary>
        public Task<IEnumerable<PsrRole>> GetRoleList(PsrListFilter filter, PsrBehaviours behaviors = null)
        {
            return _psrApi.ServiceClient.GetRoleList(filter, behaviors);
        }
        public Task<PsrListFilter> GetRoleListFilter(bool defaultFilter)
        {
            return _psrApi.ServiceClient.GetRoleListFilter(defaultFilter);
        }

        public Task<IList<PsrOrganisationUnitUser>> GetUsersInRole(Guid roleId)
        {
            return _psrApi.ServiceClient.GetUsersInRole(roleId);
        }

        public Task<PsrRole> GetRole(Guid roleId)
        {
            return _psrApi.ServiceClient.GetRole(roleId);
        }

        public Task<IList<PsrRole>> GetUserRoles(Guid userId)
        {
            return _psrApi.ServiceClient.GetUserRoles(userId);
        }
        public Task DeleteRole(PsrRole role)
        {
            return _psrApi.ServiceClient.DeleteRole(role);
        }

        /// <summary>
        /// Both key arrays are forwarded with the role as given; this manager does not create or
        /// encrypt them.
        /// </summary>
        public Task<PsrRole> AddRole(PsrRole role, byte[] publicKey, byte[] encryptedRolePrivateKey)
        {
            return _psrApi.ServiceClient.AddRole(role, publicKey, encryptedRolePrivateKey);
        }

        public Task UpdateRole(PsrRole role)
        {
            return _psrApi.ServiceClient.UpdateRole(role);
        }

        public Task<bool> HasRoleMasterKeyMode(Guid id)
        {
            return _psrApi.ServiceClient.HasRoleMasterKeyMode(id);
        }

        public Task<IList<Guid>> GetRoleInvolvedOrganisationUnit(Guid dataId)
        {
            return _psrApi.ServiceClient.GetRoleInvolvedOrganisationUnit(dataId);
        }
        #endregion


    }
}
