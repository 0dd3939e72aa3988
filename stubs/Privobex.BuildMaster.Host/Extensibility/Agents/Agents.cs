// Stand-in for the server's agents (Privobex.BuildMaster.Extensibility.Agents): every agent is this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Files;
using Privobex.Diagnostics;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    public class AgentBase
    {
        public TService GetService<TService>() where TService : class
        {
            if (typeof(TService) == typeof(IFileOperationsExecuter))
                return (TService)(object)new LocalFileOperationsExecuter();
            if (typeof(TService) == typeof(IRemoteJobExecuter))
                return (TService)(object)new LocalJobExecuter();
            if (typeof(TService) == typeof(IRemoteProcessExecuter<ITextDataProcess>))
                return (TService)(object)new LocalProcessExecuter();

            return null;
        }
    }

    public interface IFileOperationsExecuter
    {
        string GetExecutionBaseDirectory(IGenericBuildMasterContext context);
        void CreateDirectory(string path);
        void ClearFolder(string path);
        void DeleteDirectories(string[] paths);
        void MoveDirectory(string source, string target);
        string CombinePath(params string[] paths);
        Stream OpenFile(string fileName, FileMode mode, FileAccess access);
        string ReadAllText(string fileName);
        IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask);
        GetDirectoryEntryResult GetDirectoryEntry(GetDirectoryEntryCommand command);
    }

    public interface IRemoteJobExecuter
    {
        Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken);
    }

    public interface IRemoteProcessExecuter<TProcess>
    {
        TProcess CreateProcess(AgentProcessStartInfo startInfo);
    }

    public interface ITextDataProcess : IDisposable
    {
        event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
        int ExitCode { get; }
        void Start();
        Task DelayUntilExit(CancellationToken cancellationToken);
    }

    public sealed class ProcessDataReceivedEventArgs : EventArgs
    {
        public ProcessDataReceivedEventArgs(string data)
        {
            this.Data = data;
        }

        public string Data { get; }
    }

    public sealed class AgentProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public abstract class RemoteJob : ILogger
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(MessageLevel logLevel, string message)
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));
        }

        public abstract Task<object> ExecuteAsync(CancellationToken cancellationToken);
        public abstract void Serialize(Stream stream);
        public abstract void Deserialize(Stream stream);
        public abstract void SerializeResponse(Stream stream, object result);
        public abstract object DeserializeResponse(Stream stream);
    }

    public sealed class LocalTextDataProcess : ITextDataProcess
    {
        private readonly Process process;

        public LocalTextDataProcess(AgentProcessStartInfo startInfo)
        {
            this.process = new Process
            {
                StartInfo = new ProcessStartInfo(startInfo.FileName, startInfo.Arguments ?? string.Empty)
                {
                    WorkingDirectory = startInfo.WorkingDirectory ?? string.Empty,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                },
                EnableRaisingEvents = true
            };
            this.process.OutputDataReceived += (s, e) => { if (e.Data != null) this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(e.Data)); };
            this.process.ErrorDataReceived += (s, e) => { if (e.Data != null) this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(e.Data)); };
        }

        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

        public int ExitCode => this.process.ExitCode;

        public void Start()
        {
            this.process.Start();
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();
        }

        public async Task DelayUntilExit(CancellationToken cancellationToken)
        {
            try
            {
                await this.process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                this.process.Kill(true);
                throw;
            }
        }

        public void Dispose() => this.process.Dispose();
    }

    internal sealed class LocalProcessExecuter : IRemoteProcessExecuter<ITextDataProcess>
    {
        public ITextDataProcess CreateProcess(AgentProcessStartInfo startInfo) => new LocalTextDataProcess(startInfo);
    }

    internal sealed class LocalJobExecuter : IRemoteJobExecuter
    {
        public async Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
        {
            var request = new MemoryStream();
            job.Serialize(request);
            request.Position = 0;

            var remote = (RemoteJob)Activator.CreateInstance(job.GetType(), true);
            remote.Deserialize(request);
            remote.MessageLogged += (s, e) => job.Log(e.Level, e.Message);

            var result = await remote.ExecuteAsync(cancellationToken);

            var response = new MemoryStream();
            remote.SerializeResponse(response, result);
            response.Position = 0;
            return job.DeserializeResponse(response);
        }
    }

    internal sealed class LocalFileOperationsExecuter : IFileOperationsExecuter
    {
        public string GetExecutionBaseDirectory(IGenericBuildMasterContext context)
        {
            return Path.Combine(CoreExConfig.AgentWorkingDirectory, "_E" + context.ExecutionId);
        }

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void ClearFolder(string path)
        {
            if (!Directory.Exists(path))
                return;

            foreach (var file in Directory.GetFiles(path))
                File.Delete(file);
            foreach (var dir in Directory.GetDirectories(path))
                Directory.Delete(dir, true);
        }

        public void DeleteDirectories(string[] paths)
        {
            foreach (var path in paths.Where(Directory.Exists))
                Directory.Delete(path, true);
        }

        public void MoveDirectory(string source, string target) => Directory.Move(source, target);

        public string CombinePath(params string[] paths) => Path.Combine(paths);

        public Stream OpenFile(string fileName, FileMode mode, FileAccess access) => new FileStream(fileName, mode, access);

        public string ReadAllText(string fileName) => File.ReadAllText(fileName);

        public IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask)
        {
            if (!Directory.Exists(path))
                return new List<SlimFileSystemInfo>();

            return Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories)
                .Where(p => mask.IsMatch(Path.GetRelativePath(path, p)))
                .Select(p => Directory.Exists(p) ? (SlimFileSystemInfo)new SlimDirectoryInfo(p) : new SlimFileInfo(p))
                .ToList();
        }

        public GetDirectoryEntryResult GetDirectoryEntry(GetDirectoryEntryCommand command)
        {
            return new GetDirectoryEntryResult(new DirectoryEntryInfo(command.Path));
        }
    }
}
