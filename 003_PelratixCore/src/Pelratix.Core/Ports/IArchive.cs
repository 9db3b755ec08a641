namespace Pelratix.Core.Ports;

/// <summary>
/// Everything this device keeps, behind one seam: each of the ports the engine writes to and reads from.
/// </summary>
public interface IArchive : IContacts, IChains, IDevicesSeen, IGroups, IMessages, ITransfers, ISessions, IInbox;
