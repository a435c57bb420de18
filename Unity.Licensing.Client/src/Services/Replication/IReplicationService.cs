/*
 * Disposable contract offering try-style initialization and an asynchronous replication reporting
 * success.
 */
using System;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services.Replication
{
    public interface IReplicationService : IDisposable
    {
        Task<bool> Replicate();
        bool TryInitialize(out string errorMessage);
    }
}
