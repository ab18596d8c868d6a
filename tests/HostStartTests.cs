/*
 * Checks that the started host resolves each module service and its interface to one shared
 * instance, and that a project created through FlowEditorService is the one the workspace reports
 * as current.
 */
using System.Threading.Tasks;
using Plugin.Flow.Editor.Services;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using Xunit;

namespace Plugin.Flow.Editor.Tests
{
    public class HostStartTests
    {
        [Fact]
        public async Task StartedHostSharesModuleSingletons()
        {
            using var host = new TestHost();

            Assert.Same(host.Get<FlowWorkspace>(), host.Get<IFlowWorkspace>());
            Assert.Same(host.Get<SubFlowOptionsProvider>(), host.Get<IParamOptionsProvider>());
            var editor = host.Get<FlowEditorService>();
            await editor.NewProjectAsync("Line1");
            Assert.Same(editor.CurrentProject, host.Workspace.CurrentProject);
        }
    }
}
