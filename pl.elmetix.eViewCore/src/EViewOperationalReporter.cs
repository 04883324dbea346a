using System;
using static System.Convert;
using System.Text.Json.Serialization;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Net.Sockets;
using System.ComponentModel;
namespace pl.elmetix.eViewCore 
{
	public static class EViewOperationalEventPolicy
	{
		public static bool IsAllowed(string eventType) =>
			eventType == "app.login"
			|| eventType == "connection.failed";
	}

	public sealed class EViewApiOperationalCrashRequest
	{
		public string MachineId { get; set; } = "";
		public string LocalUser { get; set; } = "";
		public string ClientVersion { get; set; } = "";
		public string Platform { get; set; } = "";
		public string AppType { get; set; } = "";
		public string Component { get; set; } = "";
		public string ExceptionType { get; set; } = "";
		public string ExceptionSignature { get; set; } = "";
		public string ErrorCode { get; set; } = "";
	}

	public sealed class EViewApiOperationalResponse
	{
		public bool Ok { get; set; }
	}

	/// <summary>
	/// Fire-and-forget operational reporter. Events are written into a bounded Channel and
	/// delivered by a single background worker, with up to three attempts and an 8-second
	/// timeout per attempt, so no login/connection failure path ever blocks on telemetry
	/// and telemetry burst can never spawn an unbounded number of tasks/connections. When the
	/// queue is full the event is dropped (counted), never block. On a 401 with a signed session
	/// the event is retried once anonymously. Recording never throws and never affects the
	/// caller's outcome.
	/// </summary>
	public sealed class EViewOperationalReporter
	{
		private readonly Func<api> _createClient;
		/// <summary>
		/// Many threads may record at once, but only WorkerAsync reads, hence SingleWriter false
		/// and SingleReader true. Capacity 256 bounds memory during bursts.
		/// </summary>
		private readonly Channel<Pending> _queue = Channel.CreateBounded<Pending>(new BoundedChannelOptions(256)
		{
			FullMode = BoundedChannelFullMode.Wait,
			SingleReader = true,
			SingleWriter = false
		});
		private int _workerStarted;
		private long _dropped;

		public EViewOperationalReporter(Func<api> createClient)
		{
			_createClient = createClient ?? throw new ArgumentNullException(nameof(createClient));
		}

		public long DroppedCount => Interlocked.Read(ref _dropped);

		public void Record(EViewApiOperationalEventRequest item)
		{
			// Only allowlisted types are queued. Null or other events are discarded silently and
			// are not counted as dropped.
			if (item is null || !EViewOperationalEventPolicy.IsAllowed(item.EventType))
			{
				return;
			}

			Enqueue(new Pending(item, null));
		}

		public void RecordCrash(EViewApiOperationalCrashRequest item)
		{
			if (item is null)
			{
				return;
			}

			Enqueue(new Pending(null, item));
		}

		private void Enqueue(Pending item)
		{
			// Exchange starts the single worker lazily on the first enqueue. Later calls see 1 and
			// never start a second reader, which matches SingleReader.
			if (Interlocked.Exchange(ref _workerStarted, 1) == 0)
			{
				_ = Task.Run(WorkerAsync);
			}

			if (!_queue.Writer.TryWrite(item))
			{
				Interlocked.Increment(ref _dropped); // queue full: drop, never block the caller
			}
		}

		/// <summary>
		/// Immediately reports a caught crash, bypassing the queue (app-exit paths must not rely on
		/// the background worker). Returns true only when the backend accepted the signature.
		/// </summary>
		public async Task<bool> ReportCrashImmediatelyAsync(EViewApiOperationalCrashRequest report, CancellationToken ct = default)
		{
			try
			{
				using var client = _createClient();
				try
				{
					var response = await client.ReportOperationalCrashAsync(report, ct);
					return response.Ok;
				}
				catch (EViewApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized && client.HasSession)
				{
					// The anonymous retry happens once, with the caller's token, and any failure
					// there falls through to the outer catch and returns false.
					using var anonymous = new api(null, null);
					var response = await anonymous.ReportOperationalCrashAsync(report, ct);
					return response.Ok;
				}
			}
			catch (Exception)
			{
				return false; // telemetry must never break crash handling
			}
		}

		private async Task WorkerAsync()
		{
			await foreach (var item in _queue.Reader.ReadAllAsync())
			{
				var attempt = 0;
				while (attempt < 3)
				{
					try
					{
						EViewApiOperationalResponse response;
						// A fresh client is created per attempt so a failed connection is not
						// reused on retry.
						using (var client = _createClient())
						using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
						{
							try
							{
								// A Crash takes precedence. Event is non-null whenever Crash is
								// null, because Record and RecordCrash each fill exactly one side.
								response = item.Crash is not null
									? await client.ReportOperationalCrashAsync(item.Crash, timeout.Token)
									: await client.ReportOperationalEventAsync(item.Event!, timeout.Token);
							}
							catch (EViewApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized && client.HasSession)
							{
								// The anonymous fallback reuses the same timeout token, so the
								// 8-second budget covers both the signed call and the anonymous
								// retry.
								using var anonymous = new api(null, null);
								response = item.Crash is not null
									? await anonymous.ReportOperationalCrashAsync(item.Crash, timeout.Token)
									: await anonymous.ReportOperationalEventAsync(item.Event!, timeout.Token);
							}
						}

						if (response.Ok)
						{
							break;
						}
					}
					catch (Exception)
					{
						// swallowed on purpose: this must never surface in EView UI
					}

					// The third failed attempt (attempt 2) ends retrying, so DroppedCount counts
					// both queue-full drops and items that ran out of attempts.
					if (attempt == 2)
					{
						Interlocked.Increment(ref _dropped);
						break;
					}

					// Backoff grows per attempt: after a failed first attempt it waits 1 s, after
					// the second 2 s, so one item can take about 3×8 s plus 3 s before it is given
					// up.
					await Task.Delay(TimeSpan.FromSeconds(attempt + 1));
					attempt++;
				}
			}
		}

		private sealed record Pending(EViewApiOperationalEventRequest? Event, EViewApiOperationalCrashRequest? Crash);
	}
}
