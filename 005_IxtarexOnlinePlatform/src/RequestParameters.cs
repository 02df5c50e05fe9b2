/*
 * Stores the key/value data of an outgoing request and turns it into a query string or request
 * body, and retries HTTP sends under the control of response inspectors. RequestParameters is a
 * dictionary whose TryAdd overloads drop null, empty or unset values and keep, for each entry,
 * both the raw object and its string form. ToString chooses one of four serializers from
 * FormatType, and Content wraps that text in a UTF-8 StringContent. RetryHandler sits in the HTTP
 * handler chain and repeats sends of FedRequestMessage up to MaxRetries times. After each attempt
 * it asks every inspector whether to retry, stop or fail; any other request is sent once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    public class RequestParametersSerializationFormat
    {
        public int Id { get; private set; }
        public string Format { get; private set; }

        private RequestParametersSerializationFormat()
        {
        }
        private RequestParametersSerializationFormat(string format)
        {
            this.Format = format;
        }
        public static implicit operator string(RequestParametersSerializationFormat requestParametersSerializationFormat) =>
            requestParametersSerializationFormat.Format;

        /// <summary>
        /// Returns the first format whose string matches, so "application/x-www-form-urlencoded"
        /// always converts to FormUrlEncoded, never to the custom or unencoded variants. A string
        /// matching no format makes First throw InvalidOperationException.
        /// </summary>
        public static implicit operator RequestParametersSerializationFormat(string format) =>
            Formats.First(x => x.Format == format);

        public override string ToString()
        {
            return Format;
        }

        /// <summary>
        /// The three form formats share one media type string but are separate instances.
        /// RequestParameters.ToString tells them apart by reference, since this class defines no
        /// equality operator.
        /// </summary>
        public static RequestParametersSerializationFormat FormUrlEncoded = new RequestParametersSerializationFormat("application/x-www-form-urlencoded");
        public static RequestParametersSerializationFormat FormUrlEncodedCustom = new RequestParametersSerializationFormat("application/x-www-form-urlencoded");
        public static RequestParametersSerializationFormat FormUrlUnencoded = new RequestParametersSerializationFormat("application/x-www-form-urlencoded");
        public static RequestParametersSerializationFormat Json = new RequestParametersSerializationFormat("application/json");

        /// <summary>
        /// Declared after the four static fields, so its initializer runs after they are created
        /// and the list holds the set instances rather than nulls.
        /// </summary>
        public static List<RequestParametersSerializationFormat> Formats { get; private set; } =
            new List<RequestParametersSerializationFormat>
            {
                FormUrlEncoded,
                FormUrlEncodedCustom,
                FormUrlUnencoded,
                Json
            };
    }


    /// <summary>
    /// Holds a request value twice: Value is the raw object, which ToJsonString serializes, and
    /// StringValue is the preformatted text used by the form serializers.
    /// </summary>
    public class RequestValue
    {
        public RequestValue(object value)
        {
            this.Value = value;
            // A null value becomes an empty string, so StringValue is never null through this
            // constructor.
            this.StringValue = value?.ToString() ?? "";
            this.Prefix = null;
        }

        public RequestValue(object value, string stringValue, string prefix = null)
        {
            this.Value = value;
            this.StringValue = stringValue;
            this.Prefix = prefix;
        }

        public object Value { get; private set; }
        public string StringValue { get; private set; }
        public string Prefix { get; private set; }

        public static implicit operator RequestValue(bool value) => new RequestValue(value);
        public static implicit operator RequestValue(float value) => new RequestValue(value);
        public static implicit operator RequestValue(double value) => new RequestValue(value);
        public static implicit operator RequestValue(long value) => new RequestValue(value);
        public static implicit operator RequestValue(short value) => new RequestValue(value);
        public static implicit operator RequestValue(char value) => new RequestValue(value);
        public static implicit operator RequestValue(byte value) => new RequestValue(value);

        public static implicit operator RequestValue(int value) => new RequestValue(value);
        public static implicit operator RequestValue(string value) => new RequestValue(value);

        public static implicit operator RequestValue(Credential value) => new RequestValue(value);

        /// <summary>
        /// Prefix is written unescaped in front of the escaped StringValue; only
        /// ToUrlEncodedCustomString uses this form.
        /// </summary>
        public override string ToString()
        {
            return $"{Prefix}{StringValue.EscapeLongDataString()}";
        }
    }
    public class RequestParameters : Dictionary<string, RequestValue>
    {
        /// <summary>
        /// Get the HTTP Content from RequestParameters
        /// </summary>
        public HttpContent Content => new StringContent(this.ToString(), System.Text.Encoding.UTF8, this.FormatType);

        /// <summary>
        /// Indicator the format of serialized request parameters useful to select the appropriate
        /// when requesting a Api Federation Service
        /// </summary> 
        public RequestParametersSerializationFormat FormatType { get; set; } = RequestParametersSerializationFormat.FormUrlEncoded;

        /// <summary>
        /// Adds a request parameter that requires explicit conversion to string.
        /// If the value is not appropriate (BINARY data, NULL, etc.) then the parameter is not added.
        /// Only reference or nullable types are considered.
        /// </summary>
        /// <exception cref="ArgumentNullException">If the key is null</exception>        
        public bool TryAdd(string key, string value, Func<object, string> format = null, string prefix = null)
        {
            // The cast to object selects the general overload below instead of calling this one
            // again.
            return TryAdd(key, (object)value, format, prefix);
        }

        /// <summary>
        /// Adds a request parameter.
        /// If the value is not appropriate (BINARY data, NULL, etc.) then the parameter is not added.
        /// Only reference or nullable types are considered.
        /// </summary>
        /// <exception cref="ArgumentNullException">If the first argument is null</exception>        
        public bool TryAdd(string key, object value, Func<object, string> format = null, string prefix = null)
        {
            // CanAdd runs on the original value, so null and "" are rejected before any formatter
            // is called.
            var canAdd = this.CanAdd(value);
            if (canAdd)
            {
                value = this.GetValue(value);
                // Add throws ArgumentException if the key is already present, so a repeated key
                // fails rather than being replaced.
                this.Add(key, new RequestValue(value, this.FormatValue(value, format), prefix));
            }
            return canAdd;
        }

        /// <summary>
        /// Add List<T> to the Dictionnary<string, RequestValue> 
        /// </summary>
        /// <param name="key">the key value</param>
        /// <param name="list">the list to add</param>
        public void TryAdd<T>(string key, IEnumerable<T> list)
        {
            // A null or empty sequence adds nothing. Otherwise the raw list is kept for JSON
            // bodies and its JSON text is kept for forms; for example the list 1, 2 gives
            // StringValue "[1,2]", which the URL-encoded format then escapes.
            if (list != null && list.Any())
                this.Add(key, new RequestValue(list, JsonConvert.SerializeObject(list)));
        }

        /// <summary>
        /// Add Dictionary<string, T> to the Dictionnary<string, RequestValue> 
        /// </summary>
        /// <param name="key">the key value</param>
        /// <param name="dict">the Dictionary<string, T> to add</param>
        public void TryAdd<T>(string key, Dictionary<string, T> dict)
        {
            if (dict != null && dict.Any())
                this.Add(key, new RequestValue(dict, JsonConvert.SerializeObject(dict)));
        }

        /// <summary>
        /// Adds Parameters to the current instance, overwriting existing ones.
        /// </summary>
        public void AddRequestParameters(RequestParameters other)
        {
            // For keys in both collections, the entry from other replaces the current one; keys
            // that exist only here are kept.
            if (other == null)
                return;
            foreach (var kv in other)
            {
                if (this.ContainsKey(kv.Key))
                    this[kv.Key] = kv.Value;
                else
                    this.Add(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Adds a set of parameters to be appended into the query string.
        /// </summary>
        /// <param name="enforceUnderscorePrefix">Enforce adding an underscore at the beginning of the keys.</param>
        /// <param name="customParams">A dictionnary of string-value parameters to add. Keys not starting with '_' just be prefixed</param>
        /// <param name="converter">An appropriate serializer to convert the values in JSON strings. null to use the Default</param>
        public void AddCustomFields<T>(
            IEnumerable<KeyValuePair<string, T>> customParams,
            bool enforceUnderscorePrefix = true,
            ICustomPropertiesValueConverter converter = null)
        {
            // A null key inside customParams makes StartsWith throw NullReferenceException.
            if (customParams == null)
                return;

            if (converter == null)
                converter = new DefaultCustomPropertiesValueConverter();

            // Example with the default flag: "color" becomes "_color" and "_size" stays "_size".
            // With the flag off, both keys are added as given.
            var underscore = enforceUnderscorePrefix ? "_" : "";

            foreach (var param in customParams)
            {
                // converter.Convert is passed as the format function, so with
                // JsonInterpretedConverter a value of 3 is stored as "_json_:3". Null and empty
                // string values are still skipped by TryAdd before the converter runs.
                if (param.Key.StartsWith("_"))
                    this.TryAdd(param.Key, param.Value, converter.Convert);
                else
                    this.TryAdd($"{underscore}{param.Key}", param.Value, converter.Convert);
            }
        }

        public string ToUnencodedString()
        {
            // Nothing is escaped, so values that contain & or = blur the pairs. The output suits
            // display, as in FedRequestMessage.UnencodedRequestUri, better than sending.
            return string.Join("&", this.Select(param => $"{param.Key}={param.Value.StringValue ?? ""}"));
        }

        public string ToUrlEncodedString()
        {
            return string.Join("&", this.Select(param => $"{param.Key.EscapeLongDataString()}={(param.Value.StringValue ?? "").EscapeLongDataString()}"));
        }

        public string ToUrlEncodedCustomString()
        {
            // Only the key is escaped here; the value goes through RequestValue.ToString, which
            // adds the unescaped Prefix before the escaped StringValue. The other serializers
            // ignore Prefix.
            return string.Join("&", this.Select(param => $"{param.Key.EscapeLongDataString()}={(param.Value.ToString() ?? "")}")); //ToString is escaped if needed			
        }

        /// <summary>
        /// Uses the raw Value, so the format function and Prefix are ignored. An int 5 is written
        /// as 5 rather than "5", and lists and dictionaries become real JSON arrays and objects.
        /// </summary>
        public string ToJsonString()
        {
            var jsonDictionary = new Dictionary<string, object>();
            foreach (var valueKey in this)
            {
                jsonDictionary.Add(valueKey.Key, valueKey.Value.Value);
            }
            return JsonConvert.SerializeObject(jsonDictionary);
        }

        public override string ToString()
        {
            if (this.FormatType == RequestParametersSerializationFormat.FormUrlEncoded)
                return this.ToUrlEncodedString();
            else if (this.FormatType == RequestParametersSerializationFormat.FormUrlEncodedCustom)
                return this.ToUrlEncodedCustomString();
            else if (this.FormatType == RequestParametersSerializationFormat.FormUrlUnencoded)
                return this.ToUnencodedString();
            else if (this.FormatType == RequestParametersSerializationFormat.Json)
                return this.ToJsonString();
            // Reached when FormatType is null or an instance not among the four static formats.
            return this.ToUrlEncodedString();
        }

        private bool CanAdd(object value)
        {
            if (value == null)
            {
                return false;
            }

            // Any non-null value that is not a string is accepted; only null and the empty string
            // are refused.
            var type = value.GetType();
            // When Nullable<T> is detected, its HasValue property is read by reflection, and an
            // unset nullable is refused like null.
            var underlyingNullableType = type.GetUnderlyingNullableTypeOrType();
            if (type != underlyingNullableType)
            {
                // This is a nullable type
                return (bool)type.GetFieldOrProperty("HasValue", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).GetValue(value);
            }
            // This is a reference type
            return !(value is string) || !string.IsNullOrEmpty((string)value);
        }

        /// <summary>
        /// Unwraps a Nullable&lt;T&gt; through its Value property so the stored object and its
        /// formatting use the inner value; other values are returned unchanged.
        /// </summary>
        private object GetValue(object value)
        {
            var type = value.GetType();
            var underlyingNullableType = type.GetUnderlyingNullableTypeOrType();
            if (type != underlyingNullableType)
            {
                // This is a nullable type
                return type.GetFieldOrProperty("Value", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)?.GetValue(value);
            }
            else
                return value;
        }

        private string FormatValue(object value, Func<object, string> format)
        {
            // JToken values bypass the format function and are stored as compact JSON text.
            if (value is JToken)
            {
                return ((JToken)value).ToCompactString<JToken>();
            }
            else
            {
                if (format == null)
                {
                    if (value == null)
                        return null;
                    else
                        return value.ToString();
                }
                else
                    return format(value);
            }
        }
    }

    /// <summary>
    /// Empty base for per-request inspector state. RetryHandler asks each inspector for a fresh one
    /// in every SendAsync call and hands the same object back to it on each attempt.
    /// </summary>
    public class ResponseInspectorState { }

    public class RetryHandler : DelegatingHandler
    {
        private int MaxRetries = 3;

        public IEnumerable<IResponseInspector> Inspectors { get; private set; }

        /// <summary>
        /// maxRetries is the total number of attempts, not extra attempts after the first. A value
        /// of zero or less means the loop never runs and SendAsync returns null for a
        /// FedRequestMessage.
        /// </summary>
        public RetryHandler(HttpMessageHandler innerHandler, IEnumerable<IResponseInspector> inspectors, int maxRetries = 3)
            : base(innerHandler)
        {
            this.MaxRetries = maxRetries;
            this.Inspectors = inspectors;
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            HttpResponseMessage response = null;

            if (request is FedRequestMessage fedRequest)
            {
                // responses and exceptions collect every attempt, so a final
                // OnlineRequestFailedException reports the whole history and not only the last
                // try.
                List<HttpResponseMessage> responses = new List<HttpResponseMessage>();
                List<Exception> exceptions = new List<Exception>();
                var inspectionStates = new Dictionary<IResponseInspector, ResponseInspectorState>();
                foreach (var inspector in this.Inspectors)
                    inspectionStates[inspector] = inspector.GetInitialState();

                int retryCounter = 0;
                int retryCounterMax = this.MaxRetries;
                while (retryCounter < retryCounterMax)
                {
                    response = null;
                    Exception exception = null;
                    ct.ThrowIfCancellationRequested(fedRequest);
                    try
                    {
                        response = await base.SendAsync(fedRequest, ct);
                        ct.ThrowIfCancellationRequested(fedRequest);
                        Log.Debug($"[{fedRequest?.Session?.FedId}] Request {fedRequest?.RequestUri} returned completed with code : {response?.StatusCode}");
                    }
                    catch (Exception e)
                    {
                        // Cancellation is passed on to the caller at once instead of being retried
                        // or shown to the inspectors.
                        if (e is OperationCanceledException)
                            throw;
                        Log.Error(e.ToString());
                        if (e.InnerException != null)
                            Log.Error(e.InnerException.ToString());
                        exception = e;
                    }
                    // Wait before next retry, growing with the number of attempts.
                    await Task.Delay(
                        (int)(Math.Pow(2, retryCounter) - 1) / 2, ct);
                    ct.ThrowIfCancellationRequested(fedRequest);

                    retryCounter++;

                    if (exception != null)
                        exceptions?.Add(exception);
                    if (response != null)
                        responses?.Add(response);

                    bool retry = false;
                    foreach (IResponseInspector inspector in this.Inspectors)
                    {
                        // If the inspector itself throws, this default makes the request fail with
                        // its exception added to the collected list.
                        InspectionResult status = InspectionResult.ThrowException;
                        try
                        {
                            status = inspector.Inspect(inspectionStates[inspector], fedRequest, response, exception);
                        }
                        catch (Exception e)
                        {
                            Log.Error($"[{fedRequest?.Session?.FedId}] Request {fedRequest?.RequestUri} failed when inspecting response", "Online", null, e);
                            exceptions?.Add(e);
                        }

                        // Each inspector overwrites retry, so the last inspector that returns
                        // Retry or Abort decides. A ThrowException result from any inspector ends
                        // the loop at once.
                        switch (status)
                        {
                            case InspectionResult.Retry:
                                retry = true;
                                break;
                            case InspectionResult.Abort:
                                retry = false;
                                break;
                            case InspectionResult.ThrowException:

                                // An UpgradeRequiredException from the send is rethrown as it is
                                // rather than wrapped, so callers can catch it directly.
                                if (exception is UpgradeRequiredException)
                                    throw exception;

                                var content = response != null ? await response.GetMessage() : "";

                                throw new OnlineRequestFailedException($"Request failed: {content}", responses, fedRequest, new AggregateException(exceptions));
                        }
                    }
                    // Returns the current response, which may be null when the attempt threw and
                    // every inspector still chose Abort.
                    if (!retry)
                        return response;
                }
                // Reached only when every attempt asked for a retry. The last response is
                // returned, and it is null if that final attempt threw.
                fedRequest = null;
                responses = null;
                exceptions = null;
                inspectionStates = null;
            }
            else
            {
                response = await base.SendAsync(request, ct);
            }
            return response;
        }
    }
}
