/*
 * Defines the disposable contract callers use to drive an exchanger, through a manual run that
 * yields a file or a job run, and to feed an uploaded feedback file back in.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Veldabex.BizObjects;
using Veldabex.Export;

namespace PrilaVia
{
    public delegate DataTable DataRetrieval();

    public interface IExchanger : IDisposable
    {
        IFileHandler Run(AppUser userId);
        bool SimulateExporter { get; set; }
        bool UploadFeedbackFile(StreamReader file, out string message, AppUser user);
        Encoding Encoding { get;}
        void JobRun(AppUser userId);
        void ChangeExchangerState(bool executeState);
    }
}
