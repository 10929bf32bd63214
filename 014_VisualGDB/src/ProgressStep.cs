/// <summary>
/// Steps numbered 0 to 26. Step0, Step1, Step2 and Step17 each have an Alias with the same value,
/// so ToString on those values may return either name.
/// </summary>
public enum ProgressStep
{
  Step0 = 0,
  Step0Alias = 0,
  Step1 = 1,
  Step1Alias = 1,
  Step2 = 2,
  Step2Alias = 2,
  Step3 = 3,
  Step4 = 4,
  Step5 = 5,
  Step6 = 6,
  Step7 = 7,
  Step8 = 8,
  Step9 = 9,
  Step10 = 10,
  Step11 = 11,
  Step12 = 12,
  Step13 = 13,
  Step14 = 14,
  Step15 = 15,
  Step16 = 16,
  Step17 = 17,
  Step17Alias = 17,
  Step18 = 18,
  Step19 = 19,
  Step20 = 20,
  Step21 = 21,
  Step22 = 22,
  Step23 = 23,
  Step24 = 24,
  Step25 = 25,
  Step26 = 26,
}
