/*
 * Declares four constant app identifiers and a check that returns true only when a given
 * identifier equals one of those four.
 */
namespace LandeRia.Storage;
public static class BrilevioAppIds { public const string ProgressBoard="brilevio.progressboard"; public const string PartnerBoard="brilevio.partnerboard"; public const string CustomerMailAi="brilevio.customer-mail-ai"; public const string PcDiagnostic="brilevio.pc-diagnostic"; public static bool IsInitiallyAllowed(string appId)=>appId is ProgressBoard or PartnerBoard or CustomerMailAi or PcDiagnostic; }
