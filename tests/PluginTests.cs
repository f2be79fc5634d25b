/*
 * Exercises the plug-in host through xUnit. One test builds a plug-in on a test agent, checks the
 * name and guid it reports, and connects a client to its pipe. A theory passes several configured
 * user-process executables to the constructor and checks the exception type and a fragment of its
 * message for each, or that none is thrown. A last test puts a symbolic link in the plug-in folder
 * and expects the constructor to refuse it.
 */
using System;
using System.IO;
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.Client.Framework.Host;
using Torritix.Client.Framework.Interfaces;
using Xunit;
using Plugin = Torritix.Client.Framework.Plugin.UserProcess.AgentUserServiceHost;

namespace AgentUserServiceHost.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Plugin_ReportsItsIdentityAndItsPipeServerAcceptsAClient()
        {
            Agent agent = TestAgent.Create();
            using var plugin = new Plugin(agent);

            AgentPluginInfo info = plugin.GetAgentPluginInfo();
            Assert.Equal("AgentUserServiceHost", info.PluginName);
            Assert.Equal(new Guid("{86BD1CBA-E3BE-48FE-A23B-B1F9670D62B0}"), info.PluginGuid);

            // Using declarations are disposed in reverse order, so this client is closed before
            // the plug-in that serves its pipe.
            using var client = TestAgent.ConnectToPipe(agent, 5000);
            Assert.True(client.IsConnected);
        }

        /// <summary>
        /// Mixed separators, "..", a leading slash, a directory part or a drive root are each
        /// refused, and so is a .dll; the last case, with spaces and an upper-case extension, must
        /// pass.
        /// </summary>
        [Theory]
        [InlineData(@"dir/sub\Helper.exe", typeof(InvalidOperationException), "both forward and backslash")]
        [InlineData(@"dir\..\Helper.exe", typeof(NotSupportedException), "Relative paths")]
        [InlineData("/opt/Helper.exe", typeof(NotSupportedException), "Relative paths")]
        [InlineData("dir/Helper.exe", typeof(NotSupportedException), "doesn't contain the root")]
        [InlineData(@"C:\Tools\Helper.exe", typeof(NotSupportedException), "doesn't contain the root")]
        [InlineData("Helper.dll", typeof(InvalidFileTypeException), "allowed extension")]
        [InlineData(" Helper.EXE ", null, null)]
        public void Constructor_AcceptsOnlyABareExeNameAsTheUserProcessExecutable(string configured, Type expected, string reason)
        {
            // Record.Exception gives null when nothing throws, and Dispose runs only when
            // construction succeeded.
            Exception e = Record.Exception(() => new Plugin(TestAgent.Create(configured)).Dispose());

            if (expected == null)
            {
                Assert.Null(e);
            }
            else
            {
                // IsType needs the exact type, so a derived exception fails the case.
                Assert.IsType(expected, e);
                Assert.Contains(reason, e.Message);
            }
        }

        [Fact]
        public void Constructor_RefusesAnExecutableReachedThroughASymbolicLink()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run uses a new name.
            string name = "Linked" + Guid.NewGuid().ToString("N") + ".exe";
            string link = Path.Combine(TestAgent.PluginFolder, name);
            File.CreateSymbolicLink(link, typeof(PluginTests).Assembly.Location);
            try
            {
                Assert.Throws<RedirectionDetectionException>(() => new Plugin(TestAgent.Create(name)));
            }
            finally
            {
                // Runs whether or not the assertion passed, and deletes only the link, not the
                // test assembly it points to.
                File.Delete(link);
            }
        }
    }
}
