namespace BSPEngine
{
	/// <summary>
	/// A configurator whose tool can run on another machine: it names the tool in its location
	/// prompt and follows the host that runs it.
	/// </summary>
	public interface ICustomDebugMethodConfigurator2 : ICustomDebugMethodConfigurator
	{
		string ToolLocationPrompt { get; }
		void SetRemoteHostingContext(IRemoteHostingContext ctx);
	}
}
