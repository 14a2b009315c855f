namespace BusinessPlatform.Infrastructure.Services;

/// <summary>How source and target values combine on a conflict.</summary>
public enum SnapshotMergeRule { NewerWins, SourceWins, TargetWins }
