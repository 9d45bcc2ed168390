/// <summary>
/// Seven timer commands: reset, start, stop, advance, and three time queries.
/// </summary>
public enum DirectXTimer
{
	Reset,
	Start,
	Stop,
	Advance,
	GetAbsoluteTime,
	GetApplicationTime,
	GetElapsedTime
}
