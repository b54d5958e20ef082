// Stand-in for the calling client's WCF contract (the client's own assembly is not part of this
// repository). RemoteStatus reports the update through it over a named pipe, one one-way call per
// event. Mono's WCF has no net.pipe channel, so here opening the pipe fails and is logged.
using System;
using System.ServiceModel;

namespace Minerex.Financial.SmartOne.Shell.ApplicationUpdate
{
    [ServiceContract]
    public interface IApplicationUpdaterStatusService
    {
        [OperationContract(IsOneWay = true)]
        void CheckingForUpdate();

        [OperationContract(IsOneWay = true)]
        void CheckingForUpdateComplete(bool updateAvailable, Version version);

        [OperationContract(IsOneWay = true)]
        void DownloadingPackage();

        [OperationContract(IsOneWay = true)]
        void DownloadingPackageComplete();

        [OperationContract(IsOneWay = true)]
        void ProgressChanged(long bytesCompleted, long bytesTotal, string packageName, int progressPercent, Version version);

        [OperationContract(IsOneWay = true)]
        void UpdateCompleted(bool cancelled, Exception error, string logFile, string updatePath, bool isClickonceUpdate);
    }
}
