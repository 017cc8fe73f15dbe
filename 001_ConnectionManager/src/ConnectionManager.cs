using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Threading;

namespace ConnectionManager
{
	public class WebRequestData
	{
		public int tabNumber;
		public HttpWebRequest webRequest;
		public AsyncCallback callback;
		public Object stateData;
		public String location;
		public int priority;

		/// <summary>
		/// Lets a WebRequestData be passed wherever an HttpWebRequest is expected.
		/// </summary>
		public static implicit operator HttpWebRequest(WebRequestData data)
		{
			return data.webRequest;
		}
	}

	public class ConnectionManager
	{
		public const int MAGAZINE_FETCH_REQUEST = -1;
		public const int MAGAZINE_IMAGE_REQUEST = -2;
		public const int SECURE_TOKEN_REQUEST = -3;
		public const int BLACKLIST_REQUEST = -4;
		public const int SMARTTEXT_REQUEST = -5;

		public enum RequestType
		{
			TokenRequest = SECURE_TOKEN_REQUEST
		}

		public enum Priority
		{
			Medium = 4
		}

		private const int MAX_REQUESTS_SOFTCAP = 3;
		private const int MAX_CONCURRENT_REQUESTS = 6;

		private static LinkedList<WebRequestData> requestQueue;
		private static LinkedList<WebRequestData> activeRequests;


		public ConnectionManager()
		{
			requestQueue = new LinkedList<WebRequestData>();
			activeRequests = new LinkedList<WebRequestData>();
		}
		
		//	Takes relevant information as input
		//	Saves it in a queue until the connectionManager has the chance to start it
		//	Once finished, it's up to the developer to remove the request from the activeRequests list

		public void AddToQueue(WebRequestData item)
		{
			int priority = item.priority;

			// Every method that takes both locks takes requestQueue first and activeRequests
			// second. Keep that order everywhere so two threads cannot deadlock.
			lock (requestQueue)
			{
				lock (activeRequests)
				{
					//	Find the place in the queue that fits the current job's priority
					LinkedListNode<WebRequestData> insertLocation = requestQueue.First;
					// Entries stay sorted from highest to lowest priority. The new item goes
					// before the first strictly lower one, so equal priorities keep arrival order.
					// For example, with queue 5,3,3, a new 3 lands last and a new 4 lands before
					// the first 3.
					for (int i = 0; i < requestQueue.Count; i++)
					{
						if (insertLocation.Value.priority < priority)
						{
							break;
						}
						insertLocation = insertLocation.Next;
					}
						
					if (insertLocation == null)
					{
						requestQueue.AddLast(item);
					}
					else
					{
						requestQueue.AddBefore(insertLocation, item);
					}
				}
			}
			
			runRequests();
		}
		
		//	Checks if there are any requests in the queue, and if so then it starts them

		public void runRequests()
		{
			lock (requestQueue)
			{
				lock (activeRequests)
				{
					// Normal dispatch fills up to 3 active requests. ForceRequest may go up to 6,
					// so activeRequests can hold more than this cap.
					while ( activeRequests.Count < MAX_REQUESTS_SOFTCAP && requestQueue.Count > 0)
					{
						activeRequests.AddLast(requestQueue.First.Value);
						requestQueue.RemoveFirst();
											
						StartRequest();
					}
				}
			}
		}

		public void StartRequest()
		{
			// Relies on the caller having just appended the request to activeRequests while
			// holding both locks.
			WebRequestData currentRequest = activeRequests.Last.Value;
							
			if (currentRequest.webRequest.Method == "POST")
			{
				// A POST first obtains the request stream so the callback can write the body. It
				// receives the WebRequestData as its state.
				currentRequest.webRequest.BeginGetRequestStream(currentRequest.callback, currentRequest);
			}
			else
			{
				currentRequest.webRequest.BeginGetResponse(currentRequest.callback, currentRequest);
			}
		}

		//	Used when we need our request to start immediately
		//	The only caveat is when we already have the maximum number of concurrent requests active

		public void ForceRequest(WebRequestData item)
		{
			lock (requestQueue)
			{
				lock (activeRequests)
				{
					// A forced item jumps ahead of every priority. If all 6 slots are busy, it
					// simply waits at the head of the queue.
					requestQueue.AddFirst(item);
					if (activeRequests.Count < MAX_CONCURRENT_REQUESTS && requestQueue.Count > 0)
					{
						activeRequests.AddLast(requestQueue.First.Value);
						requestQueue.RemoveFirst();

						StartRequest();
					}
				}
			}
		}

		public void Stop(int tabId)
		{
			bool itemRemoved;
			lock (requestQueue)
			{
				lock (activeRequests)
				{
					//	Check if anything needs to be removed from the queue
					itemRemoved = true;

					while (itemRemoved)
					{
						itemRemoved = false;
						// Enumeration restarts after each removal, because changing a LinkedList
						// while a foreach is running over it throws.
						foreach (WebRequestData request in requestQueue)
						{
							if (request.tabNumber == tabId)
							{
								requestQueue.Remove(request);
								itemRemoved = true;
								break;
							}
						}
					}

					itemRemoved = true;

					while (itemRemoved)
					{
						itemRemoved = false;
						foreach (WebRequestData request in activeRequests)
						{
							if (request.tabNumber == tabId)
							{
								request.webRequest.Abort();
								activeRequests.Remove(request);
								itemRemoved = true;
								break;
							}
						}
					}
				}
			}
		}

		public void Stop(HttpWebRequest webReq)
		{
			lock (requestQueue)
			{
				lock (activeRequests)
				{
					foreach (WebRequestData request in requestQueue)
					{
						if (request.webRequest == webReq)
						{
							requestQueue.Remove(request);
							// Returning at once ends the enumeration right after the list changes.
							// Only the first match is handled.
							return;
						}
					}
					foreach (WebRequestData request in activeRequests)
					{
						if (request.webRequest == webReq)
						{
							request.webRequest.Abort();
							activeRequests.Remove(request);
							return;
						}
					}
				}
			}
		}

		public void Remove(IAsyncResult async)
		{
			// AsyncState holds the WebRequestData passed in StartRequest.
			WebRequestData state = (WebRequestData)async.AsyncState;
			state.webRequest.Abort();
			lock (activeRequests)
			{
				activeRequests.Remove(state);
			}

			// Fills the freed slot from the queue.
			runRequests();
		}

		public void Stop(WebRequestData request)
		{
			lock (requestQueue)
			{
				lock (activeRequests)
				{
					if (!requestQueue.Remove(request))
					{
						try
						{
							request.webRequest.Abort();
							activeRequests.Remove(request);
						}
						catch
						{

						}
					}
				}
			}
		}
	}
}
