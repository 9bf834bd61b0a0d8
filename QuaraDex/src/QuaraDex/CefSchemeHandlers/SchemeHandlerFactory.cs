/*
 * Registers the custom browser URL schemes "resource" and "artifact" with CefSharp and creates a
 * handler for each request made on them. The static constructor builds one CefCustomScheme per
 * mapped name, all pointing at the single shared factory instance. Create reads the scheme from
 * the request URL and produces a fresh caching handler for it.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaraDex.CefSchemeHandlers
{
	internal class SchemeHandlerFactory : ISchemeHandlerFactory
	{
		public bool HasHandlers => true;

		private static readonly List<CefCustomScheme> mCustomSchemes = new List<CefCustomScheme>();
		public static IEnumerable<CefCustomScheme> GetSchemeHandlers => mCustomSchemes;

		private static readonly Dictionary<string, Func<ResourceHandler>> mSchemeMapping = new Dictionary<string, Func<ResourceHandler>>(System.StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Static field initializers run before the static constructor body, so this instance
		/// already exists when the schemes are built.
		/// </summary>
		private static readonly SchemeHandlerFactory mSelf = new SchemeHandlerFactory();

		static SchemeHandlerFactory()
		{
			mSchemeMapping.Add("resource", () => new CachingRequestHandler(ResourceSchemeHandler.ProcessRequestAsync));
			mSchemeMapping.Add("artifact", () => new CachingRequestHandler(ArtifactSchemeHandler.ProcessRequestAsync));

			foreach (string schemeName in mSchemeMapping.Keys)
			{
				var scheme = new CefCustomScheme();
				scheme.IsLocal = true;
				scheme.IsSecure = true;
				scheme.IsStandard = true;
				scheme.SchemeName = schemeName;
				scheme.SchemeHandlerFactory = mSelf;
				mCustomSchemes.Add(scheme);
			}
		}

		public static bool SupportsScheme(string scheme)
		{
			return mSchemeMapping.ContainsKey(scheme);
		}

		public static byte[] Generic404Response { get; private set; } = Encoding.UTF8.GetBytes("<html><body><h1>404 Document Not Found</h1></body></html>");

		// Create returns our resource handler
		public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
		{
			Uri url = new Uri(request.Url);
			// The scheme is taken from the URL itself and matched case-insensitively; an unknown
			// scheme yields null.
			string schemeNameFromUrl = url.GetComponents(UriComponents.Scheme, UriFormat.Unescaped);
			Func<ResourceHandler> handlerFactory = null;
			if (mSchemeMapping.TryGetValue(schemeNameFromUrl, out handlerFactory))
			{
				return handlerFactory();
			}
			return null;
		}
	}

}
