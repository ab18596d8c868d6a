/*
 * Tests the workspace's run, run-all, pause, resume and stop calls, each on a fresh TestHost,
 * checking the run requests collected through StartingRequests and the state of the host's
 * ProjectStore and FlowRuntime singletons. Successful runs return the runtime's result, refusals
 * return a FlowResult carrying an error and publish no request, and a denied operation surfaces as
 * the gate's exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Flow.Models;
using StandInHost;
using Xunit;

namespace Plugin.Flow.Editor.Tests
{
    public class DebugRunTests
    {
        [Fact]
        public async Task RunPublishesRequestThenReturnsRuntimeResult()
        {
            using var host = new TestHost();
            var requests = host.StartingRequests();
            var project = TestHost.Project("Line1", ("Main", FlowCategory.Auto));
            await host.Workspace.LoadProjectAsync(project);
            var request = new FlowRunRequest { FlowId = project.AllFlows.Single().Id };

            var result = await host.Workspace.RunAsync(request);

            Assert.True(result.Success, result.Error);
            Assert.Contains("Main", result.Message);
            // Exactly one request is collected, and it is the same object passed to RunAsync, not
            // a copy.
            Assert.Same(request, Assert.Single(requests));
            // Running also hands the workspace's project to the store as its LoadedProject.
            Assert.Same(project, host.Get<ProjectStore>().LoadedProject);
        }

        [Fact]
        public async Task RunRefusesWithoutProjectRequestPermissionOrLoad()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;
            var requests = host.StartingRequests();
            // With no project loaded the refusal comes back as an error result, not as an
            // exception.
            Assert.Equal("当前未打开流程工程，无法执行调试。", (await workspace.RunAsync(new FlowRunRequest())).Error);

            await workspace.LoadProjectAsync(TestHost.Project("Line1", ("Main", FlowCategory.Auto)));
            // Once a project is loaded, a null request is refused with its own error message.
            Assert.Equal("流程调试请求为空。", (await workspace.RunAsync(null)).Error);

            host.Get<OperationGate>().Denied.Add(OperationCommand.RunFlow);
            // With RunFlow denied, the gate's InvalidOperationException reaches the caller, and
            // because LoadedProject stays null, the gate must be checked before the project goes
            // to the store.
            await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.RunAsync(new FlowRunRequest()));
            Assert.Null(host.Get<ProjectStore>().LoadedProject);
            // Clearing Denied lets the later runs pass the gate again.
            host.Get<OperationGate>().Denied.Clear();

            // ProjectStore.LoadProjectAsync returns false for a project without flows, so this run
            // fails, and the error names the project.
            await workspace.LoadProjectAsync(TestHost.Project("Empty"));
            var unloadable = await workspace.RunAsync(new FlowRunRequest());
            Assert.False(unloadable.Success);
            Assert.Contains("Empty", unloadable.Error);
            // None of the refusals above published a run request.
            Assert.Empty(requests);

            await workspace.LoadProjectAsync(TestHost.Project("Line1", ("Main", FlowCategory.Auto)));
            FlowResult unknown = null;
            // An unknown FlowId passes loading but the runtime cannot find the flow; the failed
            // result is also logged as a warning on the console.
            var log = await TestHost.ConsoleOf(async () => unknown = await workspace.RunAsync(new FlowRunRequest { FlowId = Guid.NewGuid() }));
            Assert.False(unknown.Success);
            Assert.Contains("[WARN] 流程调试请求失败", log);
        }

        [Fact]
        public async Task RunAllRunsAutoFlowsAsOneSequentialBatch()
        {
            using var host = new TestHost();
            var requests = host.StartingRequests();
            var project = TestHost.Project("Line1", ("A", FlowCategory.Auto), ("M", FlowCategory.Manual), ("B", FlowCategory.Auto));
            await host.Workspace.LoadProjectAsync(project);

            var result = await host.Workspace.RunAllAsync();

            Assert.True(result.Success, result.Error);
            // Only A and B count; the manual flow M is left out, giving 2.
            Assert.Equal("全部 2 条自动流程已完成。", result.Message);
            var batch = Assert.Single(requests);
            Assert.Equal(FlowBatchExecutionMode.Sequential, batch.BatchMode);
            // The auto flows go out as one sequential batch request in project order, A then B.
            Assert.Equal(project.AllFlows.Where(flow => flow.Name != "M").Select(flow => flow.Id), batch.FlowIds);
        }

        [Fact]
        public async Task RunAllRefusesWithoutProjectOrAutoFlowAndOnCancel()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;
            var requests = host.StartingRequests();
            Assert.Equal("流程未启动：未打开流程工程。", (await workspace.RunAllAsync()).Error);

            await workspace.LoadProjectAsync(TestHost.Project("Line1", ("M", FlowCategory.Manual)));
            // A project with only manual flows gets a different message from a missing project,
            // and neither publishes a request.
            Assert.Equal("流程未启动：工程中没有自动流程。", (await workspace.RunAllAsync()).Error);
            Assert.Empty(requests);

            await workspace.LoadProjectAsync(TestHost.Project("Line1", ("A", FlowCategory.Auto)));
            // An already cancelled token is expected to give an error result rather than a thrown
            // exception.
            Assert.Equal("流程执行被取消。", (await workspace.RunAllAsync(new CancellationToken(true))).Error);
        }

        [Fact]
        public async Task PauseResumeStopReachRuntime()
        {
            using var host = new TestHost();
            var runtime = host.Get<FlowRuntime>();

            // Each call is expected to pass straight through to the FlowRuntime singleton, whose
            // State then shows the last command.
            await host.Workspace.PauseAsync();
            Assert.Equal(FlowRuntimeState.Paused, runtime.State);
            await host.Workspace.ResumeAsync();
            Assert.Equal(FlowRuntimeState.Running, runtime.State);
            await host.Workspace.StopAsync();
            Assert.Equal(FlowRuntimeState.Stopped, runtime.State);
        }
    }
}
