/// <summary>
/// How the AI assistant reads the source a symbol comes from: through the language's code model
/// (Default), as plain text, or not at all.
/// </summary>
public enum LanguageRegistry
{
	Default,
	PlainText,
	Unsupported,
}
