/*
 * Builds chat-completion requests whose JSON layout is dictated by an AIServiceClientProfile,
 * sends them through an IHttpRequestContext, and turns the reply into a single TextChatMessage
 * plus a usage summary. ProfileChatClient holds the parameters and profile, and
 * CreateCompletionRun wraps a message list in a ChatCompletionRun whose Execute performs the whole
 * round trip. In streaming mode, each prefixed line is parsed as a JSON chunk and its text is
 * forwarded to the session callback as it arrives. Fragments under reasoning_details and
 * tool_calls are merged into one dictionary, which becomes the reply's metadata. ListModels
 * queries the profile's model-list path and orders the models by timestamp, newest first.
 */
using MeldeTia.Tools;
using ObroVex.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZalmeZa.FileFormats;
using CommonAIClients;

namespace CommonAIClients
{
	public class SharedAIServicePropertyCollection
	{
		public ModelConfigurationEntry[] ModelConfigurationEntries;
	}
}

/// <summary>
/// Chat client whose request and reply shapes come entirely from the profile's selectors, so one
/// class can serve differently shaped services.
/// </summary>
public class ProfileChatClient : ChatSession, IDisposable
{
	protected readonly HttpTransport Transport;
	protected ChatCompletionServiceParameters Parameters;
	readonly AIServiceClientProfile Profile;

	public ProfileChatClient(HttpTransport transport, ChatCompletionServiceParameters parameters, AIServiceClientProfile profile)
	{
		Transport = transport;
		Parameters = parameters;
		// When the caller gives no endpoint, the profile's default endpoint is used, so MakeURL
		// later always has a base to combine with the profile paths.
		if (Parameters.URL == null)
			Parameters.URL = profile.Summary.DefaultEndpoint;
		Profile = profile;
	}

	/// <summary>
	/// Hook for subclasses, called once per run after the model selector is set but before messages
	/// are added. It may add request fields or adjust the settings used for that run.
	/// </summary>
	protected virtual void ApplyCustomParameters(JSONObject.Dictionary promptParameters, ref ChatCompletionServiceParameters effectiveSettings)
	{
	}

	/// <summary>
	/// With no API key, no headers are sent at all, including any header fields defined by the
	/// profile. With a key, profile-defined headers take precedence over the default Bearer
	/// authorization header.
	/// </summary>
	HttpRequest.HttpHeader[] GetHeaders()
	{
		if (string.IsNullOrEmpty(Parameters.APIKey))
			return new HttpRequest.HttpHeader[0];
		if (!Profile.HeaderFields.IsNullOrEmpty())
			return Profile.HeaderFields.ArraySelect(GetHeader);
		return new[] { new HttpRequest.HttpHeader("Authorization", "Bearer " + Parameters.APIKey, true) };
	}

	/// <summary>
	/// Substitutes the key into the profile's header template. The third argument is true exactly
	/// when the template contains the placeholder, that is, when the resulting value carries the
	/// key.
	/// </summary>
	HttpRequest.HttpHeader GetHeader(CommonAIClients.AIServiceClientProfile.HeaderField field)
	{
		return new HttpRequest.HttpHeader(field.Name, field.Value.Replace("$$API_KEY$$", Parameters.APIKey), field.Value.Contains("$$API_KEY$$"));
	}

	public ChatModelRunner CreateCompletionRun(ModelRunInfo runInfo, ChatMessageBase[] messages, IRequestBodyCustomizer scenarioHandler)
	{
		return new ChatCompletionRun(this, runInfo, messages, scenarioHandler);
	}

	/// <summary>
	/// One request/response exchange. It holds the messages to send and the customizer that may
	/// edit the payload before it goes out.
	/// </summary>
	class ChatCompletionRun : ChatModelRunner
	{
		private ProfileChatClient Parent;
		readonly ModelRunInfo runInfo;
		private ChatMessageBase[] messages;
		private readonly IRequestBodyCustomizer scenarioHandler;

		public ChatCompletionRun(ProfileChatClient parent, ModelRunInfo runInfo, ChatMessageBase[] messages, IRequestBodyCustomizer scenarioHandler)
		{
			Parent = parent;
			this.runInfo = runInfo;
			this.messages = messages;
			this.scenarioHandler = scenarioHandler;
		}

		/// <summary>
		/// The steps run in a fixed order: model name, subclass parameters, messages, streaming
		/// flag, scenario handler, then model configuration entries. Later steps overwrite earlier
		/// ones at the same JSON path.
		/// </summary>
		public ModelRunOutcome Execute(IHttpRequestContext session)
		{
			string modelName = runInfo.ModelName;
			ChatCompletionServiceParameters effectiveSettings = Parent.Parameters;
			AIServiceClientProfile profile = Parent.Profile;

			// Used in the throttled progress text shown while chunks arrive.
			string progressString = runInfo.ProgressString ?? (modelName + " is running");

			DateTime StartTime = DateTime.Now;
			int ChunkIndex = 0;
			ModelRunSummary stats = new ModelRunSummary();

			// Progress notifications are limited to one per 500 ms, while every chunk still
			// reaches CallbackHandler.
			DateTime lastCallbackInvocationTime = DateTime.Now;

			var topLevelProperties = new JSONObject.Dictionary();
			topLevelProperties.TrySetByPath(profile.PromptParameters.ModelSelector, modelName);

			Parent.ApplyCustomParameters(topLevelProperties, ref effectiveSettings);

			var messageList = new JSONObject.List();

			foreach (var message in messages)
			{
				var entryDict = new JSONObject.Dictionary();
				// Metadata saved on earlier replies, such as merged tool_calls, is written back at
				// its own key paths, so the service sees its own tool calls again on the next
				// turn.
				if (message is TextChatMessage textMessage)
				{
					entryDict.TrySetByPath(profile.PromptParameters.MessageRoleSelector, ConvertRoleToString(textMessage.Origin));
					entryDict.TrySetByPath(profile.PromptParameters.MessageContentSelector, textMessage.Text);

					//Append any metadata if present
					foreach (var kv in textMessage.ParsedMetadata?.Contents ?? new Dictionary<string, JSONObject>())
						entryDict.TrySetByPath(kv.Key, kv.Value);
				}
				else if (message is ToolChatMessage toolMessage)
				{
					// Tool results always use the tool role and carry the call ID at the fixed key
					// tool_call_id.
					entryDict.TrySetByPath(profile.PromptParameters.MessageRoleSelector, ConvertRoleToString(ChatMessageOrigin.Tool));
					entryDict.TrySetByPath("tool_call_id", toolMessage.CallID);
					entryDict.TrySetByPath(profile.PromptParameters.MessageContentSelector, toolMessage.Text);
				}
				else
					throw new Exception("Unknown message type");

				messageList.AddSlow(entryDict);
			}

			topLevelProperties.TrySetByPath(profile.PromptParameters.MessagesSelector, messageList);
			topLevelProperties.SetByExpressionIfNotEmpty(effectiveSettings.UseStreamingMode ? profile.PromptParameters.StreamingModeOn : profile.PromptParameters.StreamingModeOff, true);

			// Runs before the configuration entries, so an entry targeting the same path overrides
			// the handler's value.
			scenarioHandler?.ModifyPromptPayload(topLevelProperties);

			// An entry applies only when it has no model regex or its regex matches the model
			// name. Entries without a JSON path are ignored.
			foreach (var entry in profile.ModelConfigurationEntries ?? new ModelConfigurationEntry[0])
			{
				if (entry.ModelRegex != null && !entry.ModelRegex.IsMatch(modelName))
					continue;

				if (string.IsNullOrEmpty(entry.JSONPath))
					continue;

				if (entry is ModelConfigurationEntry.Int intEntry)
				{
					// A missing or non-numeric parameter falls back to the default. For example,
					// "abc" sends DefaultValue, while "4096" sends 4096.
					if (!int.TryParse(runInfo.Parameters?.GetOrDefault(entry.ID), out var value))
						value = intEntry.DefaultValue;
					topLevelProperties.TrySetByPath(entry.JSONPath, value);
				}
				else if (entry is ModelConfigurationEntry.String strEntry)
				{
					var value = runInfo.Parameters?.GetOrDefault(entry.ID) ?? strEntry.DefaultValue;

					if (value != null)
					{
						// A path such as "stop[]" writes to "stop" a one-element list holding the
						// value, rather than a plain string.
						if (entry.JSONPath?.EndsWith("[]") ?? false)
							topLevelProperties.TrySetByPath(entry.JSONPath.TrimEnd('[', ']'), new JSONObject.List([new JSONObject.String { Value = value }]));
						else
							topLevelProperties.TrySetByPath(entry.JSONPath, value);
					}
				}
				else if (entry is ModelConfigurationEntry.OptionalBool boolEntry)
				{
					var v = runInfo.Parameters?.GetOrDefault(entry.ID);
					// The field is sent only when the parameter parses as a bool. With Invert set,
					// "true" is sent as false.
					if (bool.TryParse(v, out var value))
					{
						if (boolEntry.Invert)
							value = !value;
						topLevelProperties.TrySetByPath(entry.JSONPath, value);
					}
				}
			}

			// The body is serialized without whitespace and sent with the headers built from the
			// API key and profile.
			var msg = new HttpRequest(effectiveSettings.MakeURL(Parent.Profile.PromptParameters.Path), topLevelProperties.Format(JSONObject.FormatFlags.SuppressWhitespaces), Parent.GetHeaders());

			ReplySelectors replySelectors = profile.ReplyParameters.Selectors;
			// In streaming mode, the profile's streaming selectors are layered over the regular
			// ones, because chunks are shaped differently from full replies.
			if (effectiveSettings.UseStreamingMode)
				replySelectors.OverrideSelfWith(profile.ReplyParameters.StreamingModeSelectors);

			StringBuilder responseText = new StringBuilder();
			string ParsedResponse = null;
			string finalString = null;

			var extraJsonParameters = new JSONObject.Dictionary();
			// These fields arrive in fragments across chunks. They are merged here and attached as
			// metadata to the final message.
			var specialKeys = new[] { "reasoning_details", "tool_calls" };
			string Error = null;

			using (var msgStream = session.ExecuteGetRequest(msg))
			using (var reader = new StreamReader(msgStream))
			{
				// With no prefix configured, every line matches and nothing is stripped.
				string prefix = profile.ReplyParameters.StreamingModeLinePrefix ?? "";
				for (; ; )
				{
					var line = reader.ReadLine();
					if (line == null)
						break;

					// Cancellation is checked once per received line, so a stalled stream is only
					// noticed when the next line arrives.
					if (session.LiveTraceManager?.IsCancellationRequested ?? false)
						throw new OperationCanceledException();

					if (effectiveSettings.UseStreamingMode)
					{
						// In streaming mode, lines without the prefix, such as blank separators,
						// are skipped. In non-streaming mode, every line is kept for one parse at
						// the end.
						if (line.StartsWith(prefix))
						{
							line = line.Substring(prefix.Length).Trim();
							if (line == profile.ReplyParameters.StreamingModeEOF)
								break;
							var full = JsonReader.ParseDocument(line) as JSONObject.Dictionary;

							// A reported error is only remembered. It is raised at the end, and
							// only if the reply turns out empty.
							if (full?.TryLookupValueRecursively("error.message") is JSONObject.String error1)
								Error = error1.Value;

							// An empty Message selector means the chunk root itself is the
							// message.
							var current = string.IsNullOrEmpty(replySelectors.Message) ? full : full?.TryLookupByPath(replySelectors.Message) as JSONObject.Dictionary;

							if (GetContainer(full, current, replySelectors.MessageContent) is JSONObject.String chunk)
							{
								ChunkIndex++;
								responseText.Append(chunk.Value);
								// The 0 marks a partial update. The non-streaming path sends the
								// whole text with -1 instead.
								session.CallbackHandler(chunk.Value, 0);

								if (DateTimeExtensions2.HasElapsed(lastCallbackInvocationTime, 500))
								{
									session.LiveTraceManager?.NotifyProgress(new StatusReport(string.Format("{0} ({1} chunks received)...", progressString, ChunkIndex), -1));
									lastCallbackInvocationTime = DateTime.Now;
								}
							}

							{
								// Reasoning text is taken from reasoning_details items (text, or
								// else summary). The plain reasoning string is used only when no
								// such item was found, so the same text is not sent twice.
								bool reasoningFound = false;
								if (GetContainer(full, current, "reasoning_details") is JSONObject.List reasoning)
								{
									foreach (var detail in reasoning.Contents.OfType<JSONObject.Dictionary>())
									{
										if ((detail.Contents.GetOrDefault("text") ?? detail.Contents.GetOrDefault("summary")) is JSONObject.String reasoningChunk)
										{
											session.CallbackHandler(reasoningChunk.Value, 0);
											reasoningFound = true;
										}
									}
								}
								if (!reasoningFound)
								{
									if (GetContainer(full, current, "reasoning") is JSONObject.String reasoningChunk)
									{
										session.CallbackHandler(reasoningChunk.Value, 0);
									}
								}
							}

							MergeSpecialParameters(extraJsonParameters, current, specialKeys);

							var roleKey = replySelectors.MessageRole;
							// The role usually appears only in the first chunk, so the last
							// non-null value is kept.
							ParsedResponse = (GetContainer(full, current, roleKey) as JSONObject.String)?.Value ?? ParsedResponse;
							long? promptTokens = (full?.TryLookupByPath(replySelectors.PromptTokens) as JSONObject.Int)?.Value;
							long? replyTokens = (full?.TryLookupByPath(replySelectors.ReplyTokens) as JSONObject.Int)?.Value;
							if (promptTokens.HasValue)
								stats.PromptTokens = (int)promptTokens.Value;
							if (replyTokens.HasValue)
								stats.ResponseTokens = (int)replyTokens.Value;
							// Cost and cache counts are added rather than assigned, so usage
							// repeated in several chunks is summed.
							AddCostDetails(full?.TryLookupByPath("usage") as JSONObject.Dictionary, ref stats);
						}
					}
					else
						responseText.AppendLine(line);
				}
			}

			if (effectiveSettings.UseStreamingMode)
			{
				// The streamed reply is the concatenation of all content chunks.
				finalString = responseText.ToString();
			}
			else
			{
				JSONObject parsedResponse = JsonReader.ParseDocument(responseText.ToString());
				var currentDictionary = string.IsNullOrEmpty(replySelectors.Message) ? parsedResponse : parsedResponse?.TryLookupByPath(replySelectors.Message) as JSONObject.Dictionary;
				// The whole body, including any lines, is parsed as one JSON document. A missing
				// message object or role is treated as a failure.
				if (currentDictionary == null)
					throw new Exception("Failed to parse the completed messsage");

				ParsedResponse = (currentDictionary.TryLookupByPath(replySelectors.MessageRole) as JSONObject.String)?.Value;
				if (ParsedResponse == null)
					throw new Exception("Failed to lookup message role");

				finalString = (currentDictionary.TryLookupByPath(replySelectors.MessageContent) as JSONObject.String)?.Value ?? "";

				foreach (var extraKey in specialKeys)
				{
					var extraValue = currentDictionary.TryLookupByPath(extraKey);
					if (extraValue != null)
						extraJsonParameters[extraKey] = (JSONObject.Dictionary.JSONObjectHelper)extraValue;
				}

				// Empty content is accepted only when the reply carries tool_calls.
				if (string.IsNullOrEmpty(finalString) && !extraJsonParameters.Contents.ContainsKey("tool_calls"))
					throw new Exception("Failed to lookup message content");

				long? promptTokens = (parsedResponse?.TryLookupByPath(replySelectors.PromptTokens) as JSONObject.Int)?.Value;
				long? replyTokens = (parsedResponse?.TryLookupByPath(replySelectors.ReplyTokens) as JSONObject.Int)?.Value;

				// Token counts replace the summary only when both are present. Cost details are
				// then added to whichever summary remains.
				if (promptTokens.HasValue && replyTokens.HasValue)
					stats = new ModelRunSummary { PromptTokens = (int)promptTokens.Value, ResponseTokens = (int)replyTokens.Value };
				AddCostDetails(parsedResponse?.TryLookupByPath("usage") as JSONObject.Dictionary, ref stats);
				if (session != null)
					session.CallbackHandler(finalString, -1);
			}

			stats.ModelName = modelName;
			stats.TotalMilliseconds = (int)(DateTime.Now - StartTime).TotalMilliseconds;
			// Counts characters of text messages only, so tool results are not included.
			stats.PromptBytes = messages.OfType<TextChatMessage>().Sum(t => t.Text?.Length ?? 0);
			stats.ResponseBytes = finalString?.Length ?? 0;

			var Origin = ConvertRoleFromString(ParsedResponse);
			// An empty reply with an unrecognized role is reported as an error, preferring the
			// service's own error message when one was seen.
			if (string.IsNullOrEmpty(finalString) && Origin == null)
			{
				if (Error != null)
					throw new Exception("Remote error: " + Error);
				throw new Exception("The AI model returned an empty reply");
			}

			// A non-empty reply whose role does not map to an origin, such as "system", is
			// rejected.
			var replyMessages = new[] { new TextChatMessage { Origin = Origin ?? throw new Exception("Unexpected message role: " + ParsedResponse), Text = finalString, ParsedMetadata = extraJsonParameters } };
			//If the library provided an option for consuming raw JSON responses, notify it about the message
			(session as IRawResponseSink)?.NotifyAIReply(extraJsonParameters);

			return new ModelRunOutcome { Summary = stats, Messages = replyMessages };
		}

		/// <summary>
		/// A key with no stored value, or with a value that cannot be merged, is replaced by a
		/// shallow clone of the chunk's value.
		/// </summary>
		static void MergeSpecialParameters(JSONObject.Dictionary result, JSONObject.Dictionary delta, string[] parameters)
		{
			foreach (string p in parameters)
				{
					var currentValue = delta?.TryLookupValue(p);
					if (currentValue != null && !JsonMergeObject(result.TryLookupValue(p), currentValue, false))
					result[p] = (JSONObject.Dictionary.JSONObjectHelper)currentValue.ShallowClone();
				}
		}

		/// <summary>
		/// Merges a streamed fragment into the accumulated value. For strings, deltaIsString
		/// chooses between appending and replacing. Dictionaries merge field by field, appending
		/// "text" and "arguments". It returns false for other combinations, including a null left
		/// side, so the caller can replace the value.
		/// </summary>
		static bool JsonMergeObject(JSONObject left, JSONObject right, bool deltaIsString)
		{
			if (left is JSONObject.String leftString && right is JSONObject.String rightString)
			{
				if (deltaIsString)
				{
					//Partial text update
					leftString.Value += rightString.Value;
				}
				else
				{
					leftString.Value = rightString.Value;
				}
				return true;
			}

			if (left is JSONObject.Dictionary dictLeft && right is JSONObject.Dictionary dictRight)
			{
				//Merge individual fields
				foreach (var kv in dictRight.Contents)
				{
					var existing = dictLeft.TryLookupValue(kv.Key);
					if (existing != null)
					{
						// For example, tool_calls chunks {index:0,function:{arguments:"{\"x"}}
						// followed by {index:0,function:{arguments:"\":1}"}} combine into
						// arguments "{\"x\":1}".
						if (!JsonMergeObject(existing, kv.Value, kv.Key == "text" || kv.Key == "arguments"))
						{
							//If the merge was not possible (obejct type mismatch or incompatible content), just replace
							//The update object will contain all fields since last unfragmented update
							dictLeft[kv.Key] = (JSONObject.Dictionary.JSONObjectHelper)kv.Value;
						}
					}
					else
					{
						//Set a new field
						dictLeft[kv.Key] = (JSONObject.Dictionary.JSONObjectHelper)kv.Value;
					}
				}
				return true;
			}

			if (left is JSONObject.List listLeft && right is JSONObject.List listRight)
			{
				foreach (var item in listRight.Contents ?? new JSONObject[0])
				{
					// Items with an integer "index" merge into that slot, while items without one
					// are appended.
					var index = (item as JSONObject.Dictionary)?.TryGetInt32("index");
					if (index != null)
					{
						int i = index.Value;
						listLeft.Contents ??= new JSONObject[0];
						if (i >= listLeft.Contents.Length)
						{
							// Extend array if needed
							var newArray = new JSONObject[i + 1];
							Array.Copy(listLeft.Contents, newArray, listLeft.Contents.Length);

							// Fill gaps with Null
							for (int j = listLeft.Contents.Length; j < i; j++)
								newArray[j] = new JSONObject.Null();

							//Then set
							listLeft.Contents = newArray;
							listLeft.Contents[i] = item;
						}
						else
						{
							var existingItem = listLeft.Contents[i];
							if (existingItem is JSONObject.Null)
							{
								listLeft.Contents[i] = item;
							}
							else if (existingItem is JSONObject.Dictionary leftDict && item is JSONObject.Dictionary rightDict)
							{
								if (!JsonMergeObject(leftDict, rightDict, false))
								{
									// Replace if merge fails
									listLeft.Contents[i] = item;
								}
							}
							else
							{
								// Raised when the slot holds a non-null value and either side is
								// not a dictionary.
								throw new Exception($"Cannot merge list item at index {i}: type mismatch or incompatible objects.");
							}
						}
					}
					else
						listLeft.AddSlow(item);
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// A key starting with "/" is resolved from the chunk root, so data outside the message
		/// object (such as "/usage") can be selected. Other keys are resolved within the current
		/// message.
		/// </summary>
		static JSONObject GetContainer(JSONObject.Dictionary root, JSONObject.Dictionary current, string key)
		{
			if(key.StartsWith("/"))
				return root?.TryLookupByPath(key.Substring(1));
			else
				return current?.TryLookupByPath(key);
		}

		private static void AddCostDetails(JSONObject.Dictionary usage, ref ModelRunSummary stats)
		{
			if (usage == null)
				return;

			// Cost may be sent as a float or an integer, and both are added to the running total.
			if (usage.TryLookupByPath("cost") is JSONObject.Float fp)
				stats.TotalCost += fp.Value;
			else if (usage.TryLookupByPath("cost") is JSONObject.Int ip)
				stats.TotalCost += ip.Value;

			if (usage.TryLookupByPath("prompt_tokens_details.cached_tokens") is JSONObject.Int cacheRead)
				stats.TokensReadFromCache += (int)cacheRead.Value;

			if (usage.TryLookupByPath("prompt_tokens_details.cache_write_tokens") is JSONObject.Int cacheWrite)
				stats.TokensWrittenToCache += (int) cacheWrite.Value;
		}

		string ConvertRoleToString(ChatMessageOrigin origin)
		{
			return origin switch
			{
				ChatMessageOrigin.User => "user",
				ChatMessageOrigin.AI => "assistant",
				ChatMessageOrigin.System => "system",
				ChatMessageOrigin.Tool => "tool",
				_ => throw new ArgumentException("Invalid origin: " + origin),
			};
		}

		/// <summary>
		/// "system" and any unknown role map to null, which the caller treats as an error or an
		/// empty reply.
		/// </summary>
		ChatMessageOrigin? ConvertRoleFromString(string role)
		{
			return role switch
			{
				"user" => ChatMessageOrigin.User,
				"assistant" => ChatMessageOrigin.AI,
				"tool" => ChatMessageOrigin.Tool,
				_ => null,
			};
		}
	}

	/// <summary>
	/// Wraps one entry from the model list. The display name falls back to the ID when the
	/// profile's name selector finds no string.
	/// </summary>
	protected class ModelInfo : ModelDescriptor
	{
		private ProfileChatClient Parent;
		public readonly string Id;
		private readonly JSONObject.Dictionary extraProperties;
		readonly string displayName;

		public string DisplayName => displayName;

		public ModelInfo(ProfileChatClient parent, string id, JSONObject.Dictionary entry)
		{
			Parent = parent;
			displayName = (entry?.TryLookupValue(parent.Profile.ModelList.UserFriendlyNameSelector) as JSONObject.String)?.Value ?? id;
			Id = id;
			extraProperties = entry;
		}

		public override string ToString()
		{
			return Id;
		}

		public long Timestamp
		{
			get
			{
				// An integer timestamp is returned unchanged and a date string is converted to
				// file-time ticks. Anything else gives 0, which sorts last in the descending list.
				var ts = extraProperties?.TryLookupByPath(Parent.Profile.ModelList.ModelTimestampSelector);

				if (ts is JSONObject.Int intTs)
					return intTs.Value;
				if (ts is JSONObject.String strTs)
				{
					if (DateTime.TryParse(strTs.Value, out var d))
						return d.ToFileTimeUtc();
				}

				return 0;
			}
		}

		public string Identifier => Id;
		public string Description => null;

		/// <summary>
		/// Every model shares the profile's configuration entries. Matching by ModelRegex happens
		/// only when a request is built.
		/// </summary>
		public ModelConfigurationEntry[] ConfigurationEntries => Parent.Profile.ModelConfigurationEntries;
	}

	/// <summary>
	/// Sends a request with no body to the profile's model-list path. It fails if no list exists at
	/// the list selector, and skips entries without a string ID.
	/// </summary>
	public ModelListResult ListModels(IHttpRequestContext session)
	{
		List<ModelInfo> result = new List<ModelInfo>();
		var msg = new HttpRequest(Parameters.MakeURL(Profile.ModelList.Path), null, GetHeaders());
		using(var stream = session.ExecuteGetRequest(msg))
		using (var reader = new StreamReader(stream))
		{
			foreach (var item in ((JsonReader.ParseDocument(reader.ReadToEnd()).TryLookupByPath(Profile.ModelList.ModelListSelector) as JSONObject.List) ?? throw new Exception("Failed to query model list")).Contents.OfType<JSONObject.Dictionary>())
			{
				string id = (item.TryLookupValue(this.Profile.ModelList.ModelIDSelector) as JSONObject.String)?.Value;
				if (id != null)
					result.Add(new ModelInfo(this, id, item));
			}
		}
		var r = result.OrderByDescending(v => v.Timestamp).ToArray();
		return new ModelListResult(r, null);
	}

	public void Dispose()
	{
	}
}
