/*
 * Tasks the server queues for a user to finish on a data item. A key-encryption task carries the
 * user's encrypted right key and the legitimate's public key; the user fills in the key for the
 * legitimate. The type travels in the JSON, so a key-encryption task arrives as one.
 */
using System;
using System.Text.Json.Serialization;

namespace PsrApi.Internals.InternalObjects
{
    [JsonPolymorphic]
    [JsonDerivedType(typeof(PendingDataRightTask), "task")]
    [JsonDerivedType(typeof(PendingDataRightTaskEncryptRightKey), "encryptRightKey")]
    public class PendingDataRightTask
    {
        public Guid DataId { get; set; }
        public Guid LegitimateId { get; set; }
    }

    public class PendingDataRightTaskEncryptRightKey : PendingDataRightTask
    {
        public byte[] EncryptedRightKeyForCurrentUser { get; set; }
        public byte[] LegitimatePublicKey { get; set; }
        public byte[] EncryptedRightKeyForLegitimate { get; set; }
    }
}
