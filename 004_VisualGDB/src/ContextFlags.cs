/// <summary>
/// Why a project context is made: for the project as it is used (Default), while the project is
/// loaded (a missing BSP or toolchain then gives a stand-in instead of an error), or only to read
/// what its settings say (CreationOnly, None).
/// </summary>
public enum ContextFlags
{
	Default,
	None,
	ProjectLoad,
	CreationOnly,
}
