using System;

namespace DICOMView;

/// <summary>Saved trial: the moment it started and the latest moment it was seen.</summary>
internal readonly record struct TrialRecord(DateTimeOffset Start, DateTimeOffset LastSeen);
