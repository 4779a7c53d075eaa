/*
 * Immutable record of an app id, executable path, Sha256 string and minimum contract version,
 * defaulting to 2.
 */
using System.Security.Cryptography;
using BrilevioCommonLogin.Core;

namespace LandeRia.Wpf;

public sealed record AppLaunchTarget(string AppId, string ExecutablePath, string Sha256, int MinimumContractVersion = 2);
