/*
 * Wires OpenTelemetry traces, metrics and logs into a host builder from the Telemetry
 * configuration section, and returns false without registering anything when Telemetry:Enabled is
 * missing or false. All settings are read once at the start, and the local Configure function then
 * builds the exporter options for each signal from the shared protocol, endpoint and headers. A
 * Deep profile forces full trace sampling and raises application log verbosity. Callers add their
 * own activity sources and meters by name; blank and repeated names are skipped.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;


namespace JalnoNia._Common.Extensions;

public static class TelemetryExtensions
{
	/// <summary>
	/// Histogram bucket edges, in seconds, for server request duration; for example, a 0.3 s
	/// request falls into the 0.25–1 bucket and a 40 s request into the overflow bucket.
	/// </summary>
	private static readonly double[] ServerRequestDurationBoundaries =  [0.05, 0.25, 1, 5, 30];


	public static bool AddTorrariaOpenTelemetry(this IHostApplicationBuilder builder,
	                                        string defaultServiceName,
	                                        string telemetryProfileTagName,
	                                        IEnumerable<string>? activitySources = null,
	                                        IEnumerable<string>? meters = null)
	{
		var telemetrySection = builder.Configuration.GetSection("Telemetry");
		var isEnabled = telemetrySection.GetValue("Enabled", false);
		// The profile is compared only against "Deep", case-insensitively, so any other value,
		// "Normal" included, leaves the defaults in place.
		var telemetryProfile = telemetrySection.GetValue("Profile", "Normal") ?? "Normal";

		if (!isEnabled)
		{
			return false;
		}

		var serviceName = telemetrySection.GetValue<string>("ServiceName") ?? defaultServiceName;
		// Falls back to "unknown" when the entry assembly or its version cannot be read, for
		// example when there is no entry assembly.
		var serviceVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
		var deploymentEnvironment = builder.Environment.EnvironmentName ?? "Production";
		var hostName = Environment.MachineName;

		// Defaults to sampling every trace; a configured 1.5 is clamped to 1.0 below, and -0.2 to
		// 0.0.
		var traceSamplingRatio = telemetrySection.GetValue("TraceSamplingRatio", 1.0);
		var protocolStr = telemetrySection.GetValue<string>("Protocol", "grpc") ?? "grpc";
		// The endpoint and headers may be absent; Configure then leaves the exporter's own
		// defaults untouched.
		var endpoint = telemetrySection["OtlpEndpoint"];
		var headers = telemetrySection["Headers"];

		if (string.Equals(telemetryProfile, "Deep", StringComparison.OrdinalIgnoreCase))
		{
			traceSamplingRatio = 1.0;
		}

		traceSamplingRatio = Math.Clamp(traceSamplingRatio, 0.0, 1.0);

		// Unrecognised protocol strings fall back to gRPC, so a typo in the configuration quietly
		// selects gRPC.
		var protocol = ParseOtlpProtocol(protocolStr);
		// Only http/protobuf needs a path for each signal appended to the endpoint; gRPC uses the
		// endpoint exactly as configured.
		var isHttpProtobuf = protocol == OtlpExportProtocol.HttpProtobuf;

		builder.Services
		       .AddOpenTelemetry()
		       .ConfigureResource(resource =>
		                          {
			                          // The machine name serves as both the service instance id
			                          // and host.name; the attribute key for the profile comes
			                          // from the caller.
			                          resource
				                          .AddService(serviceName: serviceName, serviceVersion: serviceVersion, serviceInstanceId: hostName)
				                          .AddAttributes(new Dictionary<string, object>
				                                         {
					                                         ["deployment.environment"] = deploymentEnvironment,
					                                         ["host.name"] = hostName,
					                                         [telemetryProfileTagName] = telemetryProfile
				                                         });
		                          })
		       .WithTracing(tracing =>
		                    {
			                    // The ratio sampler keeps about that fraction of traces, decided
			                    // by trace id; for example, 0.25 keeps roughly one trace in four.
			                    tracing
				                    .SetSampler(new TraceIdRatioBasedSampler(traceSamplingRatio))
				                    .AddAspNetCoreInstrumentation()
				                    .AddHttpClientInstrumentation();

			                    if (activitySources != null)
			                    {
				                    // Drops blank names and repeats, so the same source passed
				                    // twice is registered once.
				                    foreach (var activitySource in activitySources.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct())
				                    {
					                    tracing.AddSource(activitySource);
				                    }
			                    }

			                    tracing.AddOtlpExporter(Configure("/v1/traces"));
		                    })
		       .WithMetrics(metrics =>
		                    {
			                    // The view replaces the default buckets only for the
			                    // http.server.request.duration instrument and leaves other
			                    // histograms as they are.
			                    metrics
				                    .AddAspNetCoreInstrumentation()
				                    .AddHttpClientInstrumentation()
				                    .AddView("http.server.request.duration", new ExplicitBucketHistogramConfiguration { Boundaries = ServerRequestDurationBoundaries });

			                    if (meters != null)
			                    {
				                    foreach (var meter in meters.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct())
				                    {
					                    metrics.AddMeter(meter);
				                    }
			                    }

			                    metrics.AddOtlpExporter(Configure("/v1/metrics"));
		                    });


		builder.Logging.AddOpenTelemetry(logging =>
		                                 {
			                                 // Each of these three log options defaults to true
			                                 // when it is missing from configuration.
			                                 logging.IncludeScopes = telemetrySection.GetValue("IncludeScopes", true);
			                                 logging.IncludeFormattedMessage = telemetrySection.GetValue("IncludeFormattedMessage", true);
			                                 logging.ParseStateValues = telemetrySection.GetValue("ParseStateValues", true);

			                                 logging.AddOtlpExporter(Configure("/v1/logs"));
		                                 });

		if (string.Equals(telemetryProfile, "Deep", StringComparison.OrdinalIgnoreCase))
		{
			// Deep mode is diagnostic mode. Keep our app logs verbose while limiting
			// the framework logs to Information.
			builder.Logging.SetMinimumLevel(LogLevel.Debug);
			// Categories under "Microsoft" stay capped at Information even though the global
			// minimum drops to Debug.
			builder.Logging.AddFilter("Microsoft", LogLevel.Information);
			// Lets the OpenTelemetry library's own Debug messages through, so problems with the
			// exporter show up in Deep mode.
			builder.Logging.AddFilter("OpenTelemetry", LogLevel.Debug);
		}

		return true;


		// A local function, so the exporter of every signal closes over the same protocol,
		// endpoint and headers read above.
		Action<OtlpExporterOptions> Configure(string signalPath)
		{
			return options =>
			       {
				       options.Protocol = protocol;

				       if (!string.IsNullOrWhiteSpace(endpoint))
				       {
					       // With http/protobuf, a trailing slash is trimmed before the path is
					       // added, so "X/" and "X" both become "X/v1/traces"; with gRPC the
					       // endpoint is used as given.
					       var resolvedEndpoint = isHttpProtobuf && !string.IsNullOrWhiteSpace(signalPath) ? endpoint.TrimEnd('/') + signalPath : endpoint;
					       // The Uri constructor throws for a string that is not an absolute URI;
					       // since this runs inside the options delegate, the error appears when
					       // the options are applied, not during this method.
					       options.Endpoint = new Uri(resolvedEndpoint);
				       }

				       if (!string.IsNullOrWhiteSpace(headers))
				       {
					       // The header string is passed through without parsing, in the
					       // exporter's own comma-separated key=value format.
					       options.Headers = headers;
				       }
			       };
		}
	}


	/// <summary>
	/// Trims and lowercases before matching, so " HTTP/Protobuf " is recognised; any other value,
	/// "http/json" included, falls back to gRPC.
	/// </summary>
	private static OtlpExportProtocol ParseOtlpProtocol(string protocol)
	{
		return protocol.Trim().ToLowerInvariant() switch
		       {
			       "grpc" => OtlpExportProtocol.Grpc,
			       "http/protobuf" => OtlpExportProtocol.HttpProtobuf,
			       _ => OtlpExportProtocol.Grpc
		       };
	}
}
