/*
 * Splits a model's text reply into instruction options, using the begin, end and prefix markers
 * from the expand-instructions request. ParseOptions walks the lines once. A begin marker opens an
 * option, an end marker stores it, and lines in between set its order, title or instruction text.
 * A most-likely line outside any option moves a stored option to the front, and the options come
 * back sorted by order.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.Interfaces;
using static ObroVex.Session.SavedAISession;
using static ObroVex.Templates.AdvancedPromptTemplate;

class ExpandedInstructionsParser : PostprocessingStrategy
{
    PostprocessingRequest.ExpandInstructions _pseudoPrompt;
    AIEditSession _session;

    public ExpandedInstructionsParser(AIEditSession session, PostprocessingRequest.ExpandInstructions pseudoPrompt)
    {
        _session = session;
        _pseudoPrompt = pseudoPrompt;
    }

    public override PostprocessingResults ParseOptions(string[] lines, UiDispatcher.BackgroundTask options, int index)
    {
        List<PostprocessingResults.ExpandedInstructions.Option> result = new List<PostprocessingResults.ExpandedInstructions.Option>();

        // Markers match loosely: "Begin Option" and "  BEGINOPTION " both reduce to "beginoption".
        var expectedBeginLine = _pseudoPrompt.BeginLine.Trim().Replace(" ", "").ToLower();
        var expectedEndLine = _pseudoPrompt.EndLine.Trim().Replace(" ", "").ToLower();

        // Starts non-null, so lines before the first begin marker already fill an option, which is
        // stored with order 0 if an end marker follows.
        PostprocessingResults.ExpandedInstructions.Option currentOption = new PostprocessingResults.ExpandedInstructions.Option();
        foreach (var line in lines)
        {
            string lineToCheck = line.Trim().Replace(" ", "").ToLower();
            if(lineToCheck == expectedBeginLine)
            {
                // Default order is the 1-based list position, e.g. the third stored option gets 3
                // unless a number line overrides it.
                currentOption = new PostprocessingResults.ExpandedInstructions.Option() { Order = result.Count + 1 };
                continue;
            }

            if (lineToCheck == expectedEndLine)
            {
                if (currentOption != null)
                    result.Add(currentOption);

                currentOption = null;
                continue;
            }

            if (currentOption != null)
            {
                // Prefix checks use the untrimmed line and are case-sensitive, unlike the marker
                // checks.
                if (_pseudoPrompt.NumberPrefix != null && line.StartsWith(_pseudoPrompt.NumberPrefix))
                {
                    if (int.TryParse(line.Substring(_pseudoPrompt.NumberPrefix.Length).Trim(), out int option))
                        currentOption.Order = option;
                }
                else if (_pseudoPrompt.TitlePrefix != null && line.StartsWith(_pseudoPrompt.TitlePrefix))
                {
                    currentOption.Title = line.Substring(_pseudoPrompt.TitlePrefix.Length).Trim();
                }
                else
                {
                    currentOption.Instructions += line.Trim() + "\n";
                }
            }
            else
            {
                if (_pseudoPrompt.MostLikelyOptionNumber != null && line.StartsWith(_pseudoPrompt.MostLikelyOptionNumber) && int.TryParse(line.Substring(_pseudoPrompt.MostLikelyOptionNumber.Length).Trim(), out int selectedOption))
                {
                    // Numbers are 1-based, so "2" looks up result[1]; order 0 then sorts it ahead
                    // of the rest.
                    var selectedO = result.TryGet(selectedOption - 1);
                    if (selectedO != null)
                        selectedO.Order = 0;
                }
            }
        }

        return new PostprocessingResults.ExpandedInstructions()
        {
            Options = result.OrderBy(x => x.Order).ToArray()
        };
    }
}
