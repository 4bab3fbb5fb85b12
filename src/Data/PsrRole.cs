/*
 * Roles and their users, and the filter and behaviours that a role list is read with.
 */
using System;

namespace PsrApi.Data
{
    public class PsrRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool MasterKeyMode { get; set; }
    }

    public class PsrOrganisationUnitUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace PsrApi.Data.Behaviours
{
    public class PsrBehaviours
    {
        public bool IncludeDeleted { get; set; }
    }
}

namespace PsrApi.EntModels
{
    public class PsrListFilter
    {
        public string SearchText { get; set; }
    }
}
