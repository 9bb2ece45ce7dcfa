/*
 * Drives SipPhone through registering, dialling, hold, mute, DTMF, answering, rejecting, transfer
 * and voicemail against StandInExchange, an in-process SIP exchange. The exchange's static helpers
 * ring, hang up and notify a user, and its Log records what it saw. Registered connects a phone
 * with an account stored as the program stores it, then waits until registration succeeds,
 * collecting state changes and finished call records. Events arrive asynchronously, so Until polls
 * a condition every 20 ms. Each test registers its own extension numbers on the shared exchange.
 */
using SIPSorcery.SIP.App;

namespace Softphone.Tests;

/// <summary>SipPhone as MainWindow drives it, on the in-process SIP stand-in.</summary>
public class SipPhoneTests
{
	/// <summary>
	/// Every wait and poll in these tests gives up after this long.
	/// </summary>
	private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

	/// <summary>A phone registered for the user with an account saved as the program saves it.</summary>
	private static async Task<(SipPhone Phone, List<PhoneState> States, List<CallRecord> Finished)> Registered(string user)
	{
		var phone = new SipPhone();
		var states = new List<PhoneState>();
		var finished = new List<CallRecord>();
		var online = new TaskCompletionSource();
		// Handlers may run on other threads, so the lists are appended under a lock.
		phone.StateChanged += (state, _) => { lock (states) states.Add(state); };
		phone.CallFinished += record => { lock (finished) finished.Add(record); };
		// A failed registration is ignored. TrySetResult lets a later successful registration fire
		// again without throwing.
		phone.RegistrationChanged += (_, ok) => { if (ok) online.TrySetResult(); };
		await phone.Connect(new Account { Server = "127.0.0.1", User = user, ProtectedPassword = Storage.Protect("secret") });
		// WaitAsync throws after 5 seconds if registration never succeeds, which fails the test.
		await online.Task.WaitAsync(Wait);
		Assert.True(StandInExchange.IsRegistered(user));
		return (phone, states, finished);
	}

	private static async Task Until(Func<bool> condition)
	{
		var end = DateTime.UtcNow + Wait;
		while (!condition())
		{
			// Fails the test once the deadline passes without the condition becoming true.
			Assert.True(DateTime.UtcNow < end, "timed out");
			await Task.Delay(20);
		}
	}

	[Fact]
	public async Task RegistersDialsHoldsMutesSendsDigitsAndHangsUp()
	{
		var (phone, states, finished) = await Registered("101");

		// Dial returns once the call is up; Calling was passed on the way. The log below shows the
		// spaced number sent as 05321112233.
		await phone.Dial("0532 111 22 33");
		Assert.Equal(PhoneState.InCall, phone.State);
		Assert.Contains(PhoneState.Calling, states);
		// The far side's audio arrives, so the no-audio warning stays off.
		await Until(() => phone.ReceivedPackets > 0);
		// A reconnect during the call keeps the agent that holds it.
		await phone.Connect(new Account { Server = "127.0.0.1", User = "101", ProtectedPassword = Storage.Protect("secret") });

		phone.ToggleHold();
		Assert.True(phone.IsOnHold);
		// Toggling twice brings the call back off hold.
		phone.ToggleHold();
		Assert.False(phone.IsOnHold);
		await phone.ToggleMute();
		Assert.True(phone.IsMuted);
		await phone.SendDigit('5');
		await phone.SendDigit('#');
		// The exchange logs each digit as "DTMF caller -> callee: digit".
		Assert.Contains("DTMF 101 -> 05321112233: 5", StandInExchange.Log);
		Assert.Contains("DTMF 101 -> 05321112233: #", StandInExchange.Log);

		phone.Hangup();
		// Hangup is synchronous: the state is Idle and the finished record, marked Giden, is
		// already there.
		Assert.Equal(PhoneState.Idle, phone.State);
		var record = Assert.Single(finished);
		Assert.Equal(("05321112233", "Giden"), (record.Number, record.Direction));
		Assert.Contains("BYE 101", StandInExchange.Log);
		phone.Dispose();
	}

	[Fact]
	public async Task IncomingCallIsAnsweredRejectedOrRefusedWhileDoNotDisturb()
	{
		var (phone, _, finished) = await Registered("102");
		var rang = new List<string>();
		phone.IncomingCall += (number, _) => { lock (rang) rang.Add(number); };

		Assert.True(StandInExchange.Ring("102", "05550000001", "Ayşe"));
		await Until(() => rang.Count == 1 && phone.State == PhoneState.Incoming);
		await phone.Answer();
		Assert.Equal(PhoneState.InCall, phone.State);
		// The far side ends the call, so the finished record arrives later and is polled for.
		StandInExchange.HangUpOutside("102");
		await Until(() => finished.Count == 1);
		Assert.Equal(PhoneState.Idle, phone.State);

		Assert.True(StandInExchange.Ring("102", "05550000002"));
		await Until(() => rang.Count == 2);
		// Reject answers 486, which the exchange logs, and the record is marked Reddedildi.
		phone.Reject();
		await Until(() => finished.Count == 2);
		Assert.Equal(("Gelen", "Reddedildi"), (finished[1].Direction, finished[1].Info));
		Assert.Contains("486 102 -> 05550000002", StandInExchange.Log);

		// With DenyIncoming set, the phone refuses with 486 itself and never raises IncomingCall,
		// so rang stays at 2.
		phone.Settings = new Settings { DenyIncoming = true };
		Assert.True(StandInExchange.Ring("102", "05550000003"));
		await Until(() => finished.Count == 3);
		Assert.Equal(("Rahatsız etme", 2), (finished[2].Info, rang.Count));
		Assert.Contains("486 102 -> 05550000003", StandInExchange.Log);
		phone.Dispose();
	}

	[Fact]
	public async Task BlindTransferPutsTheCallerThroughAndEndsOurLeg()
	{
		var (phone, _, finished) = await Registered("103");
		// The transfer target is a second phone in the same process, registered as 203.
		var (target, _, _) = await Registered("203");
		var offered = new TaskCompletionSource<string>();
		target.IncomingCall += (number, _) => offered.TrySetResult(number);
		await phone.Dial("05321110000");

		// After a successful blind transfer our leg is Idle, its record's Info starts with the
		// target, and the target is offered the original number.
		Assert.True(await phone.Transfer("203"));

		Assert.Equal(PhoneState.Idle, phone.State);
		Assert.StartsWith("Aktarıldı: 203", Assert.Single(finished).Info);
		Assert.Equal("05321110000", await offered.Task.WaitAsync(Wait));
		phone.Dispose();
		target.Dispose();
	}

	[Fact]
	public async Task AttendedTransferJoinsTheHeldCallerWithTheConsultedParty()
	{
		var (phone, _, finished) = await Registered("104");
		await phone.Dial("05321110001");

		Assert.True(await phone.StartConsult("05321110002"));
		Assert.True(phone.IsConsulting);
		// IsConsulting holds only between StartConsult and CompleteConsult. The exchange logs the
		// join of the two remote numbers by 104.
		Assert.True(await phone.CompleteConsult());

		Assert.False(phone.IsConsulting);
		Assert.Contains("REPLACES 05321110001 <-> 05321110002 by 104", StandInExchange.Log);
		await Until(() => finished.Count == 1 && phone.State == PhoneState.Idle);
		phone.Dispose();
	}

	[Fact]
	public async Task VoicemailCountComesFromAnUnsolicitedNotify()
	{
		var (phone, _, _) = await Registered("105");
		var counts = new TaskCompletionSource<int>();
		phone.VoicemailChanged += count => counts.TrySetResult(count);

		// The count taken is the first figure of Voice-Message, 3 of 3/7, which is the new
		// messages in message-summary's new/old form.
		Assert.True(StandInExchange.Notify("105", "message-summary", "Messages-Waiting: yes\r\nVoice-Message: 3/7\r\n"));

		Assert.Equal(3, await counts.Task.WaitAsync(Wait));
		phone.Dispose();
	}
}
