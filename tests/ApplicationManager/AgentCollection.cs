using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

/// <summary>The agent's static service provider is one per process: these tests run one at a time.</summary>
[CollectionDefinition("Agent container", DisableParallelization = true)]
public class AgentCollection { }
