/*
 * Synchronous JSON-over-HTTP client for a remote object management service. The constructor calls
 * Initialize, which builds one endpoint URL per operation from the base address and root segment
 * and creates a single HttpClient with a bearer token and a two-minute timeout. Each operation
 * either serializes its model to a JSON body through GetStirngContent or turns it into a query
 * string. It then blocks on the async HttpClient call with .Result and deserializes the response
 * body into a result model. The create, update, password, details, list, delete and mapping
 * operations catch any exception and return a model with ErrorMessage set, while the connectivity
 * and domain-suffix calls let exceptions escape.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace ObbeLix
{
	public class ServiceClient
	{
		private HttpClient HttpServiceClient;
		private string _createObject;
		private string _objectDetails;
		private string _objectMapping;
		private string _updateObject;
		private string _updatePassword;
		private string _deleteObject;
		private string _objectsList;

		private string BaseAddress { get; set; }
		private string SecurityKey { get; set; }
		private string RootDir { get; set; }

		public ServiceClient(string baseAddress, string root, string securityKey)
		{
			_createObject = string.Empty;
			_objectDetails = string.Empty;
			_objectMapping = string.Empty;
			_updateObject = string.Empty;
			_updatePassword = string.Empty;
			_deleteObject = string.Empty;
			_objectsList = string.Empty;

			Initialize(baseAddress, root, securityKey);
		}

		/// <summary>
		/// Calling this again rebuilds every endpoint and replaces the HttpClient, so later calls
		/// use the new base address, root and key. For example, baseAddress "B" and root "R" give
		/// _createObject "B/HCManagement/R/NewObject".
		/// </summary>
		public void Initialize(string baseAddress, string root, string securityKey)
		{
			RootDir = root;
			BaseAddress = baseAddress;
			_createObject = baseAddress + @"/HCManagement/" + RootDir + @"/NewObject";
			_objectDetails = baseAddress + @"/HCManagement/" + RootDir + @"/ObjectDetails";
			_updateObject = baseAddress + @"/HCManagement/" + RootDir + @"/UpdateObject";
			_updatePassword = baseAddress + @"/HCManagement/" + RootDir + @"/UserPassword";
			_objectsList = baseAddress + @"/HCManagement/" + RootDir + @"/ObjectList";
			_deleteObject = baseAddress + @"/HCManagement/" + RootDir + @"/DeleteObject";
			_objectMapping = baseAddress + @"/HCManagement/" + RootDir + @"/MapExternalObject";
			HttpServiceClient = new HttpClient();
			// The Uri constructor throws on a relative or malformed base address, so construction
			// fails before any request is sent.
			HttpServiceClient.BaseAddress = new Uri(BaseAddress);
			SecurityKey = securityKey;
			HttpServiceClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", securityKey);
			HttpServiceClient.Timeout = TimeSpan.FromMinutes(2);
		}

		/// <summary>
		/// Sends a GET to the base address itself. The status code is not checked, and with no
		/// try/catch a network failure or timeout surfaces as an AggregateException from .Result,
		/// and a non-JSON body makes JsonConvert throw.
		/// </summary>
		public StatusModel CheckWebServiceConnectivity()
		{
			var responseMessage = HttpServiceClient.GetAsync(BaseAddress).Result;
			var serializedResult = responseMessage.Content.ReadAsStringAsync().Result;
			return JsonConvert.DeserializeObject<StatusModel>(serializedResult);
		}

		public CloudDirectory GetDomainSuffix()
		{
			// Uses the HCAdAdmin path rather than HCManagement, and builds its URL on each call
			// instead of in Initialize.
			var response = HttpServiceClient.GetAsync(string.Format(@"{0}/HCAdAdmin/{1}/DomainSuffix",BaseAddress, RootDir)).Result;
			var serializedResult = response.Content.ReadAsStringAsync().Result;
			return JsonConvert.DeserializeObject<CloudDirectory>(serializedResult);
		}

		public ObjectResponseModel CreateObject(CreateObjectModel objectDetails)
		{
			// This instance is returned only when an exception occurs; on success it is replaced
			// by the deserialized body. The HTTP status is not checked, so an error response body
			// is deserialized the same way.
			var result = new ObjectResponseModel();
			try
			{
				var response = HttpServiceClient.PostAsync(_createObject, GetStirngContent(objectDetails)).Result;
				var serializedResult = response.Content.ReadAsStringAsync().Result;
				result = JsonConvert.DeserializeObject<ObjectResponseModel>(serializedResult);
			}
			catch (Exception e)
			{
				// Only the exception message is kept; the stack and inner exceptions are dropped.
				result.ErrorMessage = e.Message;
			}
			return result;
		}

		public StatusModel UpdateObject(ObjectPropertiesUpdateModel properties)
		{
			var result = new StatusModel();
			try
			{
				var response = HttpServiceClient.PutAsync(_updateObject, GetStirngContent(properties)).Result;
				var serializedResult = response.Content.ReadAsStringAsync().Result;
				result = JsonConvert.DeserializeObject<StatusModel>(serializedResult);
			}
			catch (Exception e)
			{
				result.ErrorMessage = e.Message;
			}
			return result;
		}

		public StatusModel UpdateUserPassword(UpdateUserPasswordModel objectDetails)
		{
			var result = new StatusModel();
			try
			{
				var response = HttpServiceClient.PutAsync(_updatePassword, GetStirngContent(objectDetails)).Result;
				var serializedResult = response.Content.ReadAsStringAsync().Result;
                result = JsonConvert.DeserializeObject<StatusModel>(serializedResult);
			}
			catch (Exception e)
			{
				result.ErrorMessage = e.Message;
			}
			return result;
		}

		public ObjectResponseModel GetObjectDetails(ObjectTemplateModel criteria)
		{
			var result = new ObjectResponseModel();
            string uri;
			try
            {
                // The query string from criteria follows "?"; a null criteria throws here, and the
                // catch below turns that into ErrorMessage.
                uri = _objectDetails + @"?" + criteria.ToQueryString(false);
                var response = HttpServiceClient.GetAsync(uri).Result;
                var serializedResult = response.Content.ReadAsStringAsync().Result;
                result = JsonConvert.DeserializeObject<ObjectResponseModel>(serializedResult);
            }
            catch (Exception e)
			{
				result.ErrorMessage = e.Message;
			}
			return result;
		}

		public ObjectListModel GetObjectsList(ObjectTemplateModel criteria)
		{
			var result = new ObjectListModel();
			try
			{
                string uri = _objectsList + @"?" + criteria.ToQueryString(false);
                var response = HttpServiceClient.GetAsync(uri).Result;
                var serializedResult = response.Content.ReadAsStringAsync().Result;
                result = JsonConvert.DeserializeObject<ObjectListModel>(serializedResult);
            }
			catch (Exception e)
			{
				result.ErrorMessage = e.Message;
			}
			return result;
		}

		public StatusModel DeleteObject(DeleteObjectModel criteria)
		{
			var result = new StatusModel();
			try
			{
				var uri = _deleteObject + @"?" + criteria.ToQueryString(false);
				// DELETE sends no body, so the criteria travel in the query string, as in the GET
				// lookups.
				var response = HttpServiceClient.DeleteAsync(uri).Result;
				var serializedResult = response.Content.ReadAsStringAsync().Result;
				result = JsonConvert.DeserializeObject<StatusModel>(serializedResult);
			}
			catch (Exception e)
			{
				result.ErrorMessage = e.Message;
			}
			return result;

		}

		public ObjectResponseModel MapExternalObject(MapObjectModel criteria)
		{
			var result = new ObjectResponseModel();
			try
			{
                // Mapping is sent as a PUT with a JSON body, and its reply is read as an
                // ObjectResponseModel like CreateObject.
                var response = HttpServiceClient.PutAsync(_objectMapping, GetStirngContent(criteria)).Result;

                var serializedResult = response.Content.ReadAsStringAsync().Result;
                result = JsonConvert.DeserializeObject<ObjectResponseModel>(serializedResult);
            }
			catch (Exception e)
			{
				result.ErrorMessage = e.Message;
			}
			return result;
		}

		/// <summary>
		/// Shared by the create, update, password and mapping calls; serializes with default
		/// Newtonsoft settings and labels the body as UTF-8 application/json.
		/// </summary>
		private StringContent GetStirngContent(object objectDetails)
		{
			var jsonString = JsonConvert.SerializeObject(objectDetails);
			return new StringContent(jsonString, Encoding.UTF8, "application/json");
		}
    }
}
