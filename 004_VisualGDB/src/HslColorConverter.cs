/*
 * Converts hue, saturation and lightness, each in the 0 to 1 range, into an RGB Color using the
 * two-value HSL formula.
 */
using System.Drawing;

public class HslColorConverter
{
	public static Color FromHsl(double H, double S, double L)
	{
		double r = 0;
		double g = 0;
		double b = 0;

		// Lightness 0 leaves every channel 0, giving black; saturation 0 gives a gray of level L.
		if (L != 0.0)
		{
			if (S == 0.0)
			{
				r = g = b = L;
			}
			else
			{
				double temp1 = 0;
				if (L < 0.5f)
				{
					temp1 = L * (1.0f + S);
				}
				else
				{
					temp1 = L + S - (L * S);
				}

				double temp2 = 2.0f * L - temp1;

				r = GetColorComponent(temp2, temp1, H + 1.0 / 3.0);
				g = GetColorComponent(temp2, temp1, H);
				b = GetColorComponent(temp2, temp1, H - 1.0 / 3.0);
			}
		}
		return Color.FromArgb(((int)(255 * r)),
			((int)(255 * g)),
			((int)(255 * b)));
	}

	/// <summary>
	/// Parameters arrive with temp1 as the lower bound. E.g. H 0, S 1, L 0.5: red at offset 1/3
	/// returns 1, green at 0 returns 0, blue wraps to 2/3 and returns 0, giving pure red.
	/// </summary>
	private static double GetColorComponent(double temp1, double temp2, double temp3)
	{
		if (temp3 < 0.0)
			temp3 = temp3 + 1.0f;
		else if (temp3 > 1.0)
			temp3 = temp3 - 1.0f;

		if (temp3 < 1.0 / 6.0)
		{
			return temp1 + (temp2 - temp1) * 6.0f * temp3;
		}
		else if (temp3 < 0.5f)
		{
			return temp2;
		}
		else if (temp3 < 2.0 / 3.0)
		{
			return temp1 + ((temp2 - temp1) * ((2.0 / 3.0) - temp3) * 6.0f);
		}
		else
		{
			return temp1;
		}

	}

}
