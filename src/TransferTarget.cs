/*
 * Describes a transfer destination by name and number, online unless stated otherwise.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Softphone;

public sealed record TransferTarget(string Name, string Number, TransferKind Kind, bool Online = true);
