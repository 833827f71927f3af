/*
 * Picks up the document runs that are ready and hands each one to a Hangfire background job, so
 * Process only queues work and returns before any run is done. The SAP interface mode is read
 * once. Together with each run's process mode, it decides which handler the job calls, and the
 * returned job id is then stored on the run.
 */
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Avatax.Biz.DIServer;
using Avatax.Biz.Models;
using Avatax.Biz.ServiceLayer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Avatax.Biz.Logic
{
    public class Processor
    {
        /// <summary>
        /// Optional event log; with the parameterless constructor it stays null and every log write
        /// in Process is skipped.
        /// </summary>
        EventLog eLog = null;
        public Processor() { }
        public Processor(EventLog eventLog)
        {
            this.eLog = eventLog;
        }

        /// <summary>
        /// Returns a failed result if the ready runs or the interface mode cannot be read, and a
        /// success once every run is queued. Exceptions are logged and returned as a failed result,
        /// and runs already queued stay queued.
        /// </summary>
        public FunctionResult Process()
        {
            var result = new FunctionResult();
            var jobId = "";
            try
            {
                result = DocGenRun.GetReadyToProcess();
                if (!result.succeed)
                {
                    if (eLog != null) eLog.WriteEntry(string.Format("GetReadyToProcess Error. {0}", result.error), EventLogEntryType.Error);
                    return result;
                }
                var runs = result.returnObject as List<DocGenRun>;
                // With no runs, the interface mode is never read.
                if (runs.Count == 0)
                {
                    if (eLog != null) eLog.WriteEntry(string.Format("Found {0} runs to process", runs.Count), EventLogEntryType.Information);
                    result.SetSucceed();
                    return result;
                }
                result = Settings.SapInterfaceModeGet();
                if (!result.succeed)
                {
                    if (eLog != null) eLog.WriteEntry(string.Format("Error getting SAP interface mode. {0}", result.error), EventLogEntryType.Error);
                    return result;
                }
                var sapInterfaceMode = (AppSapInterface)result.returnObject;
                foreach (DocGenRun run in runs)
                {
                    // Only the DI Server mode routes to the DIServer handlers; every other mode,
                    // including any added later, falls to the Service Layer handlers.
                    switch (sapInterfaceMode)
                    {
                        case AppSapInterface.DIServer:
                            {
                                switch (run.ProcessMode)
                                {
                                    case DocGenRunModel.ProcessModeType.DocumentGeneration:
                                        {
                                            // Enqueue records the call and returns the new job's
                                            // id at once; only the DI Server document generation
                                            // handler is given the event log.
                                            jobId = Hangfire.BackgroundJob.Enqueue(() => DIServerDocGeneration.ProcessDocGenRun(run, eLog));
                                            break;
                                        }
                                    case DocGenRunModel.ProcessModeType.TaxCalculation:
                                        {
                                            jobId = Hangfire.BackgroundJob.Enqueue(() => DIServerDocTaxCalculation.ProcessDocTaxCalculationRun(run));
                                            break;
                                        }
                                }
                                break;
                            }
                        default:
                            {
                                switch (run.ProcessMode)
                                {
                                    case DocGenRunModel.ProcessModeType.DocumentGeneration:
                                        {
                                            jobId = Hangfire.BackgroundJob.Enqueue(() => ServiceLayerProcess.ProcessDocGenRun(run));
                                            break;
                                        }
                                    case DocGenRunModel.ProcessModeType.TaxCalculation:
                                        {
                                            jobId = Hangfire.BackgroundJob.Enqueue(() => ServiceLayerProcess.ProcessDocTaxCalculationRun(run));
                                            break;
                                        }
                                }
                                break;
                            }
                    }

                    // jobId is declared outside the loop, so a run whose process mode matches
                    // neither case is stored with the previous run's id, or with "" for the first
                    // run.
                    DocGenRun.SetJobId(run.Id, jobId);
                }
                result.SetSucceed();
                return result;

            }
            catch (Exception exc)
            {
                Common.Log.Error(exc);
                result.SetFailed(exc);
                return result;
            }
        }
    }
}
