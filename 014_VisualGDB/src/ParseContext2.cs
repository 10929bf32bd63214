/*
 * The input passed to ParseRequestHandlerBase.ParseFile, which carries the document, project,
 * request, reason, marker and suggestion settings.
 */
using Dravidor.LanguageServices.Interfaces;

public interface ParseContext2
{
  DocumentInfo Document { get; }
  ProjectRef Project { get; }
  void SetLine(int line);
  ParseRequestInfo ParseRequest { get; }
  ParseReasonWrapper Reason { get; }
  TextMarker Context { get; }
  SuggestionSource Settings { get; }
}
