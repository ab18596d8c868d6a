// Stand-in for the host's flow SDK models and events (BRAVANIA.Flow.Models, BRAVANIA.Flow.Events):
// only the members that the module and the host's stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Models
{
    public enum FlowCategory
    {
        Auto,
        Manual,
    }

    public enum FlowBatchExecutionMode
    {
        Sequential,
    }

    /// <summary>流程工程：若干工站及其流程。</summary>
    public class FlowProject
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string MachineTypeId { get; set; }
        public string MainFlowName { get; set; }
        public List<FlowStation> Stations { get; set; } = new List<FlowStation>();
        public Dictionary<string, string> Variables { get; set; }

        [JsonIgnore]
        public IEnumerable<FlowDef> AllFlows => Stations.SelectMany(station => station.Flows);

        public IEnumerable<Guid> GetFlowIdsByCategory(FlowCategory category)
            => AllFlows.Where(flow => flow.Category == category).Select(flow => flow.Id);

        /// <summary>没有变量的工程得到空变量集。</summary>
        public void InitializeVariables() => Variables ??= new Dictionary<string, string>();
    }

    public class FlowStation
    {
        public string Name { get; set; }
        public List<FlowDef> Flows { get; set; } = new List<FlowDef>();
    }

    public class FlowDef
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public FlowCategory Category { get; set; }
        public List<FlowNodeData> Nodes { get; set; } = new List<FlowNodeData>();
        public List<FlowConnection> Connections { get; set; } = new List<FlowConnection>();
    }

    public class FlowNodeData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string NodeType { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class FlowConnection
    {
        public Guid SourceNodeId { get; set; }
        public string SourcePort { get; set; }
        public Guid TargetNodeId { get; set; }
        public string TargetPort { get; set; }
    }

    /// <summary>流程运行请求：单个流程，或按 BatchMode 执行的一批流程。</summary>
    public class FlowRunRequest
    {
        public string Mode { get; set; }
        public Guid FlowId { get; set; }
        public Guid? StartNodeId { get; set; }
        public List<Guid> FlowIds { get; set; } = new List<Guid>();
        public FlowBatchExecutionMode BatchMode { get; set; }
    }

    public class FlowResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public long ElapsedMs { get; set; }

        public static FlowResult Fail(string error)
            => new FlowResult { Success = false, Message = error, Error = error };
    }

    public class FlowBatchResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public List<FlowBatchItemResult> Items { get; } = new List<FlowBatchItemResult>();
    }

    public class FlowBatchItemResult
    {
        public FlowResult Result { get; set; }
    }
}

namespace BRAVANIA.Flow.Events
{
    public class FlowRunStartingEvent
    {
        public FlowRunStartingEvent(FlowRunRequest request)
        {
            Request = request;
        }

        public FlowRunRequest Request { get; }
    }
}
