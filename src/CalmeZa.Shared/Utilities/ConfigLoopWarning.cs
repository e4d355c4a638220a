namespace CalmeZa.Shared.Utilities;

// A pure, side-effect-free description of a configuration loop warning.
public sealed record ConfigLoopWarning(
	string Title,
	string Detail,
	ConfigLoopArea Area = ConfigLoopArea.Zk);
