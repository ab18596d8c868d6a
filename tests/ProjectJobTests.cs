/*
 * Tests the workspace's project lifecycle against files under each TestHost's root. The tests
 * cover creating a project from defaults or from a machine-type template, loading, saving and
 * reopening, storage calls that leave the current project alone, the host path helpers, and the
 * sub-flow options provider. ConsoleOf captures console output so that the logged warnings can be
 * checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using StandInHost;
using Xunit;

namespace Plugin.Flow.Editor.Tests
{
    public class ProjectJobTests
    {
        [Fact]
        public async Task NewProjectIsMainFlowFromStartToEnd()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;
            var changed = new List<FlowProject>();
            // Subscribing first lets the test see that NewProjectAsync raises ProjectChanged
            // exactly once, with the new current project.
            workspace.ProjectChanged += changed.Add;

            Assert.True(await workspace.NewProjectAsync("Line1"));

            var project = workspace.CurrentProject;
            Assert.Equal(new[] { project }, changed);
            Assert.Equal("Line1", project.Name);
            // Before any save, a new project already has a path: the folder named after it under
            // the projects folder.
            Assert.Equal(workspace.ProjectDir("Line1"), project.Path);
            var station = Assert.Single(project.Stations);
            Assert.Equal("Station1", station.Name);
            var main = Assert.Single(station.Flows);
            Assert.Equal("Main", main.Name);
            var connection = Assert.Single(main.Connections);
            Assert.Equal(main.Nodes.Single(node => node.NodeType == "Start").Id, connection.SourceNodeId);
            Assert.Equal(main.Nodes.Single(node => node.NodeType == "End").Id, connection.TargetNodeId);

            // A blank name falls back to NewProject.
            Assert.True(await workspace.NewProjectAsync(" "));
            Assert.Equal("NewProject", workspace.CurrentProject.Name);
        }

        [Fact]
        public async Task TemplateIsFoundIgnoringCaseLowestOrderFirst()
        {
            // The two M1 templates differ only in case and Order; lookup ignores case and takes
            // the lowest Order, so early (1) wins over late (5).
            var late = new TemplateProvider("M1", "后机型", 5);
            var early = new TemplateProvider("m1", "先机型", 1);
            var other = new TemplateProvider("M2", "其他机型", 3);
            using var host = new TestHost(late, early, other);
            var workspace = host.Workspace;

            // Templates are listed by Order ascending: 1, 3, 5.
            Assert.Equal(new IFlowProjectTemplateProvider[] { early, other, late }, workspace.GetAvailableProjectTemplates());
            Assert.True(await workspace.NewProjectFromTemplateAsync("M1"));
            var project = workspace.CurrentProject;
            Assert.Equal("先机型", project.Name);
            // The project takes the chosen template's own MachineTypeId, m1, not the queried M1,
            // and its name and folder come from MachineTypeName.
            Assert.Equal("m1", project.MachineTypeId);
            Assert.Equal(workspace.ProjectDir("先机型"), project.Path);

            // An unknown template id returns false, logs a warning and keeps the current project.
            var log = await TestHost.ConsoleOf(async () => Assert.False(await workspace.NewProjectFromTemplateAsync("M9")));
            Assert.Contains("[WARN] 未找到项目模板: M9", log);
            Assert.Same(project, workspace.CurrentProject);
        }

        [Fact]
        public async Task LoadedProjectKeepsItsPathOrGetsOne()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;

            // A null project is refused and leaves no current project.
            Assert.False(await workspace.LoadProjectAsync(null));
            Assert.Null(workspace.CurrentProject);

            var placed = new FlowProject { Name = "A", Path = "/data/A" };
            Assert.True(await workspace.LoadProjectAsync(placed));
            Assert.Same(placed, workspace.CurrentProject);
            // A project that already has a path keeps it, and loading gives it a Variables
            // dictionary when it had none.
            Assert.Equal("/data/A", placed.Path);
            Assert.NotNull(placed.Variables);

            var unplaced = new FlowProject { Name = "B" };
            Assert.True(await workspace.LoadProjectAsync(unplaced));
            // A project without a path gets the default folder for its name.
            Assert.Equal(workspace.ProjectDir("B"), unplaced.Path);
        }

        [Fact]
        public async Task SavedProjectOpensAsSaved()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;
            // Saving with no current project fails.
            Assert.False(await workspace.SaveProjectAsync());

            await workspace.NewProjectAsync("Line1");
            var saved = workspace.CurrentProject;
            Assert.True(await workspace.SaveProjectAsync());
            var changed = 0;
            workspace.ProjectChanged += _ => changed++;
            // Opening reads a new object back from disk and raises ProjectChanged once; its
            // stations must match the saved ones when both are serialized to JSON.
            Assert.True(await workspace.OpenProjectAsync(saved.Path));
            Assert.Equal(1, changed);
            Assert.NotSame(saved, workspace.CurrentProject);
            Assert.Equal(JsonSerializer.Serialize(saved.Stations), JsonSerializer.Serialize(workspace.CurrentProject.Stations));

            var copy = Path.Combine(host.Root, "Copy");
            // Saving a given project into another folder writes it there without changing the
            // current project.
            Assert.True(await workspace.SaveProjectAsync(saved, copy));
            Assert.Same(saved, workspace.CurrentProject);
            Assert.True(workspace.IsFolderProject(copy));

            // The root itself is not a project folder, so opening it fails.
            Assert.False(await workspace.OpenProjectAsync(host.Root));
            var file = Path.Combine(host.Root, "file");
            File.WriteAllText(file, "");
            // A folder cannot be created under a plain file, so the save fails and LastSaveError
            // is left set.
            Assert.False(await workspace.SaveProjectAsync(Path.Combine(file, "Line1")));
            Assert.False(string.IsNullOrEmpty(workspace.LastSaveError));
        }

        [Fact]
        public void StorageLeavesCurrentProjectAlone()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;
            var changed = 0;
            workspace.ProjectChanged += _ => changed++;
            var project = TestHost.Project("Stored", ("Main", FlowCategory.Auto));
            var dir = workspace.ProjectDir("Stored");

            Assert.False(workspace.IsFolderProject(dir));
            // SaveProject and LoadProject work only on files: the current project stays null and
            // no ProjectChanged is raised.
            Assert.True(workspace.SaveProject(project, dir));
            Assert.True(workspace.IsFolderProject(dir));
            Assert.Equal(project.AllFlows.Single().Id, workspace.LoadProject(dir).AllFlows.Single().Id);
            Assert.Null(workspace.CurrentProject);
            Assert.Equal(0, changed);
        }

        [Fact]
        public async Task FlowFileLoadsWithoutOpening()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;
            await workspace.NewProjectAsync("Current");
            var current = workspace.CurrentProject;
            workspace.SaveProject(TestHost.Project("Stored", ("Main", FlowCategory.Auto)), workspace.ProjectDir("Stored"));

            // LoadFlowAsync reads another project's index file and returns that project without
            // replacing the current one.
            var loaded = await workspace.LoadFlowAsync(workspace.ProjectIndexJson("Stored"));

            Assert.Equal("Stored", loaded.Name);
            Assert.Same(current, workspace.CurrentProject);
        }

        [Fact]
        public void PathHelpersGiveHostFoldersUnderRoot()
        {
            using var host = new TestHost();
            var workspace = host.Workspace;
            var projects = Path.Combine(host.Root, "Projects");
            var line1 = Path.Combine(projects, "Line1");

            Assert.Equal(host.Root, workspace.ResolveRootPath());
            Assert.Equal(projects, workspace.ProjectsDir());
            Assert.Equal(line1, workspace.ProjectDir("Line1"));
            Assert.Equal(Path.Combine(line1, "project.json"), workspace.ProjectIndexJson("Line1"));
            Assert.Equal(Path.Combine(line1, "Flows"), workspace.FlowsDir("Line1"));
            Assert.Equal(Path.Combine(line1, "Flows", "Main.json"), workspace.FlowJson("Line1", "Main"));
            Assert.Equal(Path.Combine(line1, "variables.json"), workspace.GlobalVariablesJson("Line1"));
        }

        [Fact]
        public async Task SubFlowOptionsListNamedFlowsByName()
        {
            using var host = new TestHost();
            var provider = host.Get<IParamOptionsProvider>();
            Assert.Equal("SubFlow", provider.Name);
            // With no project loaded the option list is empty.
            Assert.Empty(provider.Provide(new ParamOptionsQuery()));

            // The blank-named flow is dropped and the rest are sorted by name, so Alpha comes
            // before Beta regardless of order or category.
            var project = TestHost.Project("Line1", ("Beta", FlowCategory.Auto), (" ", FlowCategory.Auto), ("Alpha", FlowCategory.Manual));
            await host.Workspace.LoadProjectAsync(project);
            var options = provider.Provide(new ParamOptionsQuery());

            Assert.Equal(new[] { "Alpha", "Beta" }, options.Select(option => option.Label));
            // An option's value is its flow's id in D format; Alpha is the last flow in the
            // project.
            Assert.Equal(project.AllFlows.Last().Id.ToString("D"), options[0].Value);
        }
    }
}
