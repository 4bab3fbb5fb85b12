/*
 * The right of one legitimate (a user or a role) on one data item, and one item of a batch
 * update of rights. LegitimateName is filled by the server when it reads rights.
 */
using System;
using PsrApi.Data.Enums;

namespace PsrApi.Data
{
    public class PsrDataRight
    {
        public Guid DataId { get; set; }
        public Guid LegitimateId { get; set; }
        public string LegitimateName { get; set; }
        public PsrRights Rights { get; set; }
        public bool OwnerRight { get; set; }
        public bool SecuredData { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public Guid? SealId { get; set; }
        public byte[] RightKey { get; set; }
    }

    public class PsrBatchRightItem
    {
        public Guid DataId { get; set; }
        public Guid LegitimateId { get; set; }
        public PsrRights Rights { get; set; }
    }
}
