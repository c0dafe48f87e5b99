using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.Timers;
using WebSocketSharp.Server;
using WebSocketSharp;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.Socket
{
	public class DocumentSocketServer
	{
		private int _initialPort = 2333;
		private WebSocketServer? _server;

		public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
		public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

		public DocumentSocketServer()
		{
			DocumentCacheById = new LruCache<int?, BrowserMessage>(null, TimeSpan.FromMinutes(30));
			var timer = new System.Timers.Timer() { AutoReset = true, Interval = 1000 * 30 };
			timer.Elapsed += OnHandleTimer;
			timer.Start();
			DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, TimeSpan.FromMinutes(30));
			StartServer();
		}

		public static DocumentInfo GetDocument(string processName, int? processId)
		{
			BrowserMessage message = FindInDictionary(processName, processId);
			if (message == null)
				return null;
			return ConvertToManicTime(message);
		}

		private static DocumentInfo ConvertToManicTime(BrowserMessage message)
		{
			if (message.DocumentType == null)
			{
				return ConvertBrowserUrl(message);
			}

			string documentType = message.DocumentType;
			string documentName = message.DocumentName ?? GetDocumentName(message.Document, documentType);
			if (documentName == null)
				return null;
			string documentGroup = message.DocumentGroup ?? GetDocumentGroup(documentName, documentType);

			return new DocumentInfo
			{
				DocumentGroupName = documentGroup,
				DocumentName = documentName,
				DocumentType = documentType,
				Title = message.Title
			};
		}

		private static DocumentInfo? ConvertBrowserUrl(BrowserMessage message)
		{
			message.Document = message.Url;
			message.DocumentType = "DocumentType.Browser";
			return ConvertToManicTime(message);
		}

		private static string? GetDocumentName(string document, string documentType)
		{
			switch (documentType)
			{
				case "DocumentType.Browser":
					{
						var uri = UriParserHelper.TryParse(document);
						if (uri == null)
							return null;
						return uri.ToString();
					}

				default:
					return document;
			}
		}

		private static string? GetDocumentGroup(string document, string documentType)
		{
			switch (documentType)
			{
				case "DocumentType.Browser":
					{
						var uri = UriParserHelper.TryParse(document);
						if (uri == null)
							return null;
						return uri.Host;
					}

				case "DocumentType.File":
					return Path.GetFileName(document);
				default:
					return document;
			}
		}

		public static bool? IsPrivate(string processName, int? processId)
		{
			BrowserMessage message = FindInDictionary(processName, processId);
			if (message == null)
				return null;
			return message.IsPrivate;
		}

		private static BrowserMessage? FindInDictionary(string processName, int? processId)
		{
			BrowserMessage message = DocumentCacheById.GetValueOrDefault(processId);
			if (message == null)
			{
				message = DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());
			}

			return message;
		}

		private void OnHandleTimer(object? sender, ElapsedEventArgs e)
        {
            StartServer();
        }

		private void StartServer()
		{
			if (_server != null)
			{
				_server.Stop();
			}
			_server = new WebSocketServer(_initialPort);
            _server.Log.Output = (logData, _) => { ApplicationLog.WriteDebug(new Exception(logData.ToString())); };
			_server.AddWebSocketService<DocumentExtension>("/DocumentExtension");
			_server.Start();
		}

		public static Dictionary<string, string> _mapProcessNames = new()
		{
			["chrome"] = "chrome",
			["firefox"] = "chrome",
			["brave"] = "chrome",
			["msedge"] = "chrome",
			["opera"] = "chrome"
		};
	}
}
