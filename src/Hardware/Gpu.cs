/*
 * Graphics vendor and storage media kinds, with Other and Unknown covering anything not
 * recognised.
 */
namespace Pulse.Core.Hardware;

public enum GpuVendor { Nvidia, Amd, Intel, Microsoft, Other, Unknown }

public enum MediaKind { Unknown, Hdd, Ssd }
