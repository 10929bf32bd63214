using System;
using CommonAIClients;
using Microsoft.Win32;
using ObroVex.Interfaces;
using ZalmeZa.FileFormats;

public class EvaluationProvider : IChatProvider, IEvaluationProvider
{
	/// <summary>
	/// Request and reply field paths shared by every driver this provider creates; streamed replies
	/// read the delta of the first choice instead of the full message.
	/// </summary>
	static AIServiceClientProfile _Profile = new AIServiceClientProfile()
	{
		Summary = new AIServiceClientSummary
		{
			DefaultEndpoint = "https://models.example/ai/",
		},
		ModelList = new ModelListParameters
		{
			Path = "listmodels",  
			ModelListSelector = "data",
			ModelIDSelector = "id",
			UserFriendlyNameSelector = "name",
			ModelTimestampSelector = "created",
		},
		PromptParameters = new PromptParameters
		{
			Path = "completechat",
			ModelSelector = "model",
			MessagesSelector = "messages",
			MessageRoleSelector = "role",
			MessageContentSelector = "content",
			StreamingModeOn = "stream=true;stream_options.include_usage=true",
		},

		ReplyParameters = new ReplyParameters
		{
			Selectors = new ReplySelectors()
			{
				Message = "choices[0].message",
				MessageRole = "role",
				MessageContent = "content",
				PromptTokens = "usage.prompt_tokens",
				ReplyTokens = "usage.completion_tokens",
			},

			StreamingModeSelectors = new ReplySelectors()
			{
				Message = "choices[0].delta",
			},

			StreamingModeLinePrefix = "data: ",
			StreamingModeEOF = "[END]",
		},
	};

	public string ProviderId => "com.dravidor.model-evaluation";
	public string HelpUrl => null;
	public string DisplayName => "(Evaluation models)";
	public string Category => null;
	public ChatCompletionServiceDriverFlags DriverFlags => ChatCompletionServiceDriverFlags.SupportsTextPrompts;

	public ChatSession CreateDriver(HttpTransport context, ChatCompletionServiceParameters parameters)
	{
		return new EvaluationDriver(context, parameters);
	}

	class EvaluationDriver : ProfileChatClient
	{
		string _GUID;
		string _KeyID;

		public EvaluationDriver(HttpTransport context, ChatCompletionServiceParameters parameters) : base(context, parameters, _Profile)
		{
			// Seat ID is the formatted machine ID, computed once per driver.
			_GUID = AddressParser.FormatBytes(new MachineIdProvider().GetMachineId());

			using (RegistryKey myKey = AppHost.OpenRegistryKey(true))
			{
				// Only a 12-byte registry blob is accepted; any other length, a missing value or a
				// missing key leaves _KeyID null.
				if (myKey?.GetValue("RegistrationKey") is byte[] rawBlob && rawBlob.Length == 12)
				{
					// Only the first 8 of the 12 bytes form the key ID.
					Array.Resize(ref rawBlob, 8);
					_KeyID = AddressParser.FormatBytes(rawBlob);
				}
			}
		}

		protected override void ApplyCustomParameters(JSONObject.Dictionary queryParameters, ref ChatCompletionServiceParameters parameters)
		{
			// Streaming is forced on regardless of the caller's settings, so replies are always
			// parsed line by line with the "data: " prefix.
			parameters.UseStreamingMode = true;
			queryParameters["KeyID"] = _KeyID;
			queryParameters["SeatID"] = _GUID;
		}
	}
}
