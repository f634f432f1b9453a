namespace AspenTech.Adb.Interfaces
{
    public interface IAdbTop { }
    public interface IAdbTopNotify { }
    public interface IAdbManager { }
}
namespace AspenTech.Adb.Dictionary
{
    public static class Const { public enum DefUnit { Temperature, Pressure, MassFlow } }
}
namespace AspenTech.Adb.Acs
{
    public class AcsBaseRecord { }
    public class AcsBlock : AcsBaseRecord { }
    public class AcsStream : AcsBaseRecord { }
    public class AcsFlowsheet : AcsBaseRecord { }
    public class AcsAnnotation : AcsBaseRecord { }
    public class AcsCoordinate : AcsBaseRecord { }
    public class AcsPfsBlock : AcsBaseRecord { }
    public class AcsPfsStream : AcsBaseRecord { }
    public class AcsPfsConnection : AcsBaseRecord { }
    public class AcsSubstream : AcsBaseRecord { }
    public class AcsConnection : AcsBaseRecord { }
    public class AcsRoute : AcsBaseRecord { }
    public class AcsIcon : AcsBaseRecord { }
    public class AcsTopRecord : AcsBaseRecord { }
    public class AcsCase : AcsBaseRecord { }
    public class AcsAhCase : AcsBaseRecord { }
    public class AcsComponents : AcsBaseRecord { }
    public class AcsComponent : AcsBaseRecord { }
    public class AcsUnitConversion : AcsBaseRecord { }
    public class AcsFlash : AcsBlock { }
    public class AcsTank : AcsBlock { }
    public class AcsNoId { }
    public class ReferenceArray<K, V> { }
    public class AcsNotifyRequest { }
    public delegate void AcsNotifyTarget(IAcsNotificationHolder notifications);
    public interface IAcsNotificationHolder { }
    public interface IAcsNotification { }
    public interface IAcsChange { }
    public enum AcsChangeType { }
    public static class AcsFactory { }
}
