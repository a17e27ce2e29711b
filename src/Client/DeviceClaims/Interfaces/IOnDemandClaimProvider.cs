/*
 * On-demand device checks by path or name: file size, existence, timestamps, version and SHA-512,
 * running processes and services with their lists, and registry existence and value queries.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IOnDemandClaimProvider
    {
        long FileSize(string filePath);
        bool FileExists(string filePath);
        DateTime FileCreated(string filePath);
        DateTime FileUpdated(string filePath);
        string FileVersion(string filePath);
        string FileSHA512(string filePath);
        bool ProcessRunning(string processName);
        ComparableList ProcessList();
        bool ServiceRunning(string serviceName);
        ComparableList ServiceList();
        bool RegExists(string path);
        string RegQuery(string path);
    }
}
