/*
 * A class attribute that can be repeated on one class, holding an element-name string and a score
 * and returning them as a new by-element-name probing rule on every Rule read.
 */
using System;
using VisualGDBExtensibility;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ProbingRuleAttribute : Attribute, IProbingRuleSource
{
	public readonly string ElementNames;
	public readonly int Score;

	public ProbingRuleAttribute(string elementNames, int score)
	{
		ElementNames  = elementNames;
		Score         = score;
	}

	public MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule Rule
	{
		get
		{
			return new MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule.ByElementName() { ElementNames = ElementNames, Score = Score };
		}
	}
}
