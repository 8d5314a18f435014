/*
 * Contract every business request meets: a settable message id, a fixed version and a request
 * type, with V1 as the only version.
 */
using System;
using JalnoNia._Common.Enums;

namespace JalnoNia._Common.BusinessRequests
{
    public enum BusinessRequestVersion { V1 }
    public interface IBusinessRequest
    {
        public Guid MessageId { get; set; }
        public BusinessRequestVersion Version { get; }
        public BusinessRequestType Type { get; }
    }
}
