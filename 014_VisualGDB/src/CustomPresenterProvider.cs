/*
 * Extends ParseCanceller with a suggestion presenter factory and a way to bind session settings to
 * persistent ones.
 */
using System;

internal interface CustomPresenterProvider : ParseCanceller, IDisposable, LanguageService
{
  SuggestionPresenterFactory CustomSuggestionPresenterFactory { get; }
  void BindSessionParametersToPersistentSettings(IEventSource source);
}
