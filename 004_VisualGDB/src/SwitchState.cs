/// <summary>
/// Off is the zero value, so an unset field or default(SwitchState) reads as Off.
/// </summary>
public enum SwitchState { Off, On }
