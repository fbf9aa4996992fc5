/*
 * Confidence levels and the kinds of item a leftover can be.
 */
namespace RallaTia.Uninstaller;

public enum Confidence { High, Medium }
public enum LeftoverKind { Folder, File, RegistryKey, RegistryValue, Service, ScheduledTask }
