/// <summary>
/// Classifies a scan as a person, a vehicle, or unknown.
/// </summary>
public enum ScanType { Person, Vehicle, Unknown };
