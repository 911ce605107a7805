/*
 * Subject helpers. HasSubjectExtension names the subjects whose first payload byte is a
 * second-level subject, which IsResponseTo then requires replies to echo. Is compares a raw byte
 * with a subject.
 */
namespace ZalviRen.nLight.SensorNet.Packets
{
    public static class SensorNetSubjectExtensions
    {
        public static bool HasSubjectExtension(this SensorNetSubject subject)
        {
            switch (subject)
            {
                case (SensorNetSubject.EnOceanCommand):
                case (SensorNetSubject.RedboxCommand):
                case (SensorNetSubject.IndoorPositioningCommand):
                case (SensorNetSubject.AirEcyCommand):
                case (SensorNetSubject.TriggerEffectCommand):
                case (SensorNetSubject.nEcydRepeaterCommand):
                    return true;
                default:
                    return false;
            }
        }

        public static bool Is(this byte a, SensorNetSubject b)
        {
            return ((byte) a) == ((byte) b);
        }
    }
}
