/*
 * Pairs a repository's owner with its name; ToString shows the name alone, without the owner.
 */
using Dravidor;
using MeldeTia.Tools;
using System.Linq;
using System;

public struct RepoRef
{
	public string Owner, Name;

	public RepoRef(string owner, string name)
	{
		Owner = owner;
		Name = name;
	}

	public override string ToString()
	{
		return Name;
	}
}
