/*
 * Describes a service whose Start returns an IService and whose Update receives elapsed time.
 */
namespace Gashappon.General
{
    public interface IService
    {
        bool NeedsUpdate { get; }

        IService Start();

        void Update(float deltaTime);
    }
}
