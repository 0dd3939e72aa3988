/*
 * Turns stored deployment plans into runnable executers, renders values as script text and runs
 * external command lines. There are no fields, so calls don't depend on each other or on their
 * order. Plan execution reads the plan's stored script bytes, compiles them and hands the script
 * to a DeploymentPlanExecuter. The two command-line methods follow the same steps and differ only
 * in where the process comes from: an agent service or a local process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Shims.PlanExecuter;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Shims
{
    public sealed class ShimFactory
    {
        public object ImportDeploymentPlan(int planId)
        {
            return PlanImporter.ImportPlan(planId);
        }
        public object CreateExecuter(Data.Tables.BuildExecutions_Extended execution)
        {
            // Takes the first plan returned for the execution's initial plan id; First throws if
            // the lookup returns no plans.
            using (var stream = new MemoryStream(StoredProcs.Plans_GetDeploymentPlan(execution.Initial_DeploymentPlan_Id, null).Execute().DeploymentPlans.First().OtterScript_Bytes, false))
            {
                var compiled = Compiler.Compile(stream);
                return new DeploymentPlanExecuter(execution, compiled.Script);
            }
        }
        public string FormatValue(Type type, object value)
        {
            if (value == null)
                return null;

            // Only a declared type that is exactly IEnumerable<T> is treated as a list; a concrete
            // type such as List<T> falls through to ToString.
            if (type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                var enumerableType = type.GenericTypeArguments[0];
                // Each element is formatted recursively with the element type, so nested
                // IEnumerable<IEnumerable<T>> values are rendered from the inside out.
                var items = ((IEnumerable)value).Cast<object>().Select(v => this.FormatValue(enumerableType, v)).ToList();
                // Zero items give "@()", a single item is returned bare (["a"] gives "a"), and two
                // or more are rendered as an array text value.
                if (items.Count == 0)
                    return "@()";
                else if (items.Count == 1)
                    return items[0];
                else
                    return new ProcessedString(new ArrayTextValue(items.Select(v => new LiteralTextValue(v)))).ToString();
            }
            else
            {
                return value.ToString();
            }
        }
        public async Task<int> ExecuteCommandLineAsync(IOperationExecutionContext context, AgentProcessStartInfo startInfo, Action<string> logOutput, Action<string> logError)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (startInfo == null)
                throw new ArgumentNullException("startInfo");

            var executer = context.Agent.GetService<IRemoteProcessExecuter<ITextDataProcess>>();
            using (var process = executer.CreateProcess(startInfo))
            {

                // Handlers are wired before Start so output written right after the process starts
                // still reaches the callbacks.
                process.OutputDataReceived += (s, e) => logOutput(e.Data);
                process.ErrorDataReceived += (s, e) => logError(e.Data);

                process.Start();

                // Waits for exit or for the context's cancellation; ExitCode is read only after
                // this await.
                await process.DelayUntilExit(context.CancellationToken);

                return process.ExitCode;
            }
        }
        /// <summary>
        /// For a remote context the process is created directly as a LocalTextDataProcess instead
        /// of through an agent service.
        /// </summary>
        public async Task<int> ExecuteCommandLineAsync(IRemoteOperationExecutionContext context, AgentProcessStartInfo startInfo, Action<string> logOutput, Action<string> logError)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (startInfo == null)
                throw new ArgumentNullException("startInfo");

            using (var process = new LocalTextDataProcess(startInfo))
            {

                process.OutputDataReceived += (s, e) => logOutput(e.Data);
                process.ErrorDataReceived += (s, e) => logError(e.Data);

                process.Start();

                await process.DelayUntilExit(context.CancellationToken);

                return process.ExitCode;
            }
        }
        public object CreateStandardText(string text)
        {
            return new StandardTextShim(text);
        }
    }
}
