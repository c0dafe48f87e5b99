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
			int? idCapacity = null;
			TimeSpan? expireAfter = TimeSpan.FromMinutes(30);
			DocumentCacheById = new LruCache<int?, BrowserMessage>(idCapacity, expireAfter);
			var timer = new System.Timers.Timer() { AutoReset = true, Interval = 1000 * 30 };
			timer.Elapsed += OnHandleTimer;
			timer.Start();
			idCapacity = null;
			expireAfter = TimeSpan.FromMinutes(30);
			DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(idCapacity, expireAfter);
			StartServer();
		}

		public static ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocument(string processName, int? processId)
		{
			BrowserMessage message = FindInDictionary(processName, processId);
			if (message == null)
				return null;
			return ConvertToManicTime(message);
		}

		private static ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo ConvertToManicTime(BrowserMessage message)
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

			var documentInfo = new DocumentInfo
			{
				DocumentGroupName = documentGroup,
				DocumentName = documentName,
				DocumentType = documentType,
				Title = message.Title
			};
			return documentInfo;
		}

		private static ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo? ConvertBrowserUrl(BrowserMessage message)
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
			BrowserMessage documentCache = DocumentCacheById.GetValueOrDefault(processId);
			if (documentCache == null)
			{
				documentCache = DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());
			}

			return documentCache;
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
            _server.Log.Output = (_, __) => { Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteDebug(new Exception(_.ToString())); };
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
