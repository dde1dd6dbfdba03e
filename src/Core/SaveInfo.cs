/*
 * Pairs a save's name with the time it was last written.
 */
namespace Buildaria.Core;

using System;

public record SaveInfo(string Name, DateTime LastWriteTime);
