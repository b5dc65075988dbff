/*
 * Exposes read-only request origin details: user agent, IP address and transaction time.
 */
using System;

namespace xModels.Interfaces
{
    public interface IXAuditable
    {
        string UserAgent { get; }
        string UserIp { get; }
        DateTime TransactionTime { get; }
    }
}
