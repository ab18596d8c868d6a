/*
 * Supplies parameter options that list the named flows of the workspace's current project, each
 * identified by its flow id. The project is read again on every call, so the list follows project
 * changes without caching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Flow.Models;

namespace Plugin.Flow.Editor.Services
{
    /// <summary>BRAVANIA.Flow.Editor 子流程选项提供者，提供当前流程工程内可选择的子流程。</summary>
    [Singleton<IParamOptionsProvider>]
    public sealed class SubFlowOptionsProvider : IParamOptionsProvider
    {
        private readonly IFlowWorkspace _workspace;

        public SubFlowOptionsProvider(IFlowWorkspace workspace)
        {
            _workspace = workspace;
        }

        public string Name => "SubFlow";

        public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
        {
            // With no current project, the result is an empty array rather than null. The query
            // argument is not used.
            if (_workspace.CurrentProject is not { } project)
            {
                return Array.Empty<ParamOptionInfo>();
            }

            // Flows with blank names are dropped and the rest are sorted by Name with the default
            // comparer. Each option's value is the flow Guid in hyphenated D form, and its label
            // is the name.
            return project.AllFlows
                .Where(flow => !string.IsNullOrWhiteSpace(flow.Name))
                .OrderBy(flow => flow.Name)
                .Select(flow => new ParamOptionInfo
                {
                    Value = flow.Id.ToString("D"),
                    Label = flow.Name,
                })
                .ToArray();
        }
    }
}
