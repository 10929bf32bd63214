/// <summary>
/// Eighteen numeric codes whose names repeat their values, so a default value of 0 matches none of
/// them.
/// </summary>
public enum CommandKind
{
  Code259 = 259,
  Code260 = 260,
  Code262 = 262,
  Code263 = 263,
  Code265 = 265,
  Code272 = 272,
  Code276 = 276,
  Code279 = 279,
  Code289 = 289,
  Code290 = 290,
  Code291 = 291,
  Code293 = 293,
  Code296 = 296,
  Code299 = 299,
  Code301 = 301,
  Code516 = 516,
  Code530 = 530,
  Code531 = 531,
}
