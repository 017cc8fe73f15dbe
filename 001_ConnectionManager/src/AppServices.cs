namespace ConnectionManager.AppServices
{
	/// <summary>
	/// Who asked the browser for its current page (compared with ProxyWindowDV2XHTML.getServiceReferer()).
	/// </summary>
	public static class ServiceReferer
	{
		// A page the magazine opened in the browser (Page's MAGAZINE_REQUEST).
		public const int BrowserService = 2;
	}
}
