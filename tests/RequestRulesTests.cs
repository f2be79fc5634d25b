/*
 * Checks the rules that the user-process jobs rest on: how a request processor answers and
 * completes, when two requests count as duplicates, and how the mutex helper reacts. The processor
 * tests use a host that records every answer passed to OnRequestComplete and a plugin source whose
 * lookups all return null. The RunApp test reads log output by redirecting Console.Error for the
 * duration of one call. The mutex tests check that an empty Guid is refused and that the reboot
 * dialog counts as active only while a named mutex created by the test exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.UserProcess;
using Torritix.Client.Framework.UserProcess.Interfaces;
using Xunit;

namespace AgentUserServiceHost.Tests
{
    /// <summary>The rules under the jobs: request processing, duplicate requests and the mutexes.</summary>
    public class RequestRulesTests
    {
        private sealed class RecordingHost : IUserServiceHost
        {
            /// <summary>
            /// Answers from OnRequestComplete, in arrival order; the lock is there because a
            /// threaded processor may call back from another thread.
            /// </summary>
            public readonly List<object> Answers = new List<object>();

            public void OnRequestComplete(UserProcessRequest request, object o, Guid pluginId, int cmd)
            {
                lock (Answers)
                {
                    Answers.Add(o);
                }
            }
        }

        private sealed class NoPlugins : IUserProcess
        {
            /// <summary>
            /// Every lookup returns null, so each plugin message request meets a missing plugin.
            /// </summary>
            public object FindPluginByGuid(Guid pluginId) => null;
        }

        /// <summary>
        /// Sync and async plugin messages each expect one null answer; the unknown value 99 and
        /// RunApp expect none. Only the async case runs threaded.
        /// </summary>
        [Theory]
        [InlineData(UserProcessRequest.UserProcess_PluginMessageSync, false, 1)]
        [InlineData(UserProcessRequest.UserProcess_PluginMessageAsync, true, 1)]
        [InlineData((UserProcessRequest)99, false, 0)]
        [InlineData(UserProcessRequest.UserProcess_RunApp, false, 0)]
        public void Processor_CallsBackWithNullForAMissingPluginAndNothingOtherwise_AndCompletesOnce(UserProcessRequest request, bool threaded, int answers)
        {
            var host = new RecordingHost();
            var processor = new UserRequestProcessor(new NoPlugins(), new UserRequestData(request, 42, null, host), null, threaded);
            int completed = 0;
            processor.ProcessComplete += (sender, e) => Interlocked.Increment(ref completed);

            processor.StartThread();
            processor.StopThread();

            // The counts are checked straight after StopThread, so even in the threaded case the
            // test expects the work and its single ProcessComplete to be done by then.
            Assert.Equal(1, completed);
            Assert.Equal(answers, host.Answers.Count);
            Assert.All(host.Answers, Assert.Null);
        }

        [Fact]
        public void RunApp_RefusesANameThatIsNotAnExistingFile()
        {
            // Log output is captured here instead of going to the real Console.Error, which the
            // finally block restores even if StartThread throws.
            var error = new StringWriter();
            TextWriter standardError = Console.Error;
            Console.SetError(error);
            try
            {
                // The name "true" is expected not to resolve to an existing file, so the processor
                // should log a refusal and never try to run it; this request has no host.
                new UserRequestProcessor(new NoPlugins(), new UserRequestData(UserProcessRequest.UserProcess_RunApp, "true", null, null), new Log("RunAppTest"), false).StartThread();
            }
            finally
            {
                Console.SetError(standardError);
            }

            // Only lines tagged "[RunAppTest]" are kept, so anything else written to Console.Error
            // meanwhile cannot affect the asserts.
            string logged = string.Join("\n", error.ToString().Split('\n').Where(line => line.Contains("[RunAppTest]")));
            Assert.Contains("true is not an existing file", logged);
            Assert.DoesNotContain("attempting to run", logged);
        }

        [Fact]
        public void IsDuplicate_MatchesOnlyTheSamePluginRequestMessageAndParameters()
        {
            Guid pluginId = Guid.NewGuid();
            object param = "p";
            // Builds a request from a plugin id, message, first parameter and sync flag, leaving
            // the other fields at Guid.Empty or null.
            UserRequestData Request(Guid id, int msg, object param1, bool sync = true) => new UserRequestData(sync, id, Guid.Empty, msg, param1, null, null);
            UserRequestData request = Request(pluginId, 1, param);

            Assert.True(request.IsDuplicate(Request(pluginId, 1, param)));
            Assert.False(request.IsDuplicate(null));
            Assert.False(request.IsDuplicate(Request(Guid.NewGuid(), 1, param)));
            Assert.False(request.IsDuplicate(Request(pluginId, 1, param, sync: false)));
            Assert.False(request.IsDuplicate(Request(pluginId, 2, param)));
            // new string('p', 1) is equal to param but a separate object, so parameters are
            // matched by value, not by reference.
            Assert.True(request.IsDuplicate(Request(pluginId, 1, new string('p', 1))));
            Assert.False(request.IsDuplicate(Request(pluginId, 1, "q")));
            Assert.False(request.IsDuplicate(Request(pluginId, 1, null)));
            // Requests with an empty plugin id are never duplicates, even when every other field
            // matches.
            Assert.False(Request(Guid.Empty, 1, param).IsDuplicate(Request(Guid.Empty, 1, param)));
        }

        [Fact]
        public void MutexHelper_RefusesAnEmptyGuid()
        {
            Assert.Throws<ArgumentException>(() => MutexHelper.GetRunningMutexName(Guid.Empty));
        }

        [Fact]
        public void RebootDialog_CountsAsActiveWhileAnotherHolderHasItsMutex()
        {
            Assert.False(MutexHelper.IsRebootDialogActive);
            // The mutex is created without being taken (initiallyOwned false), so being active
            // only needs the named mutex to exist; once this last handle is disposed the check is
            // expected to be false again.
            using (new Mutex(false, MutexHelper.RebootRequiredMutexId))
            {
                Assert.True(MutexHelper.IsRebootDialogActive);
            }

            Assert.False(MutexHelper.IsRebootDialogActive);
        }
    }
}
