/*
 * Stand-in for the Cimatron API interop assembly interop.CIMMiscAPI: the data-interface (STEP
 * export) service and its view of entities and entity lists. The stand-in's entity and list
 * objects implement these together with the interop.CimServicesAPI ones, so casts between the
 * two work.
 */
namespace interop.CIMMiscAPI
{
    public interface ICimEntity
    {
    }

    public interface ICimEntityList
    {
        int Count { get; }
        void Remove(ICimEntity entity);
    }

    public enum EDIApplicationType
    {
        CIM_DI_EXPORT,
    }

    /// <summary>Data interface: writes a STEP file at basePath + ".stp".</summary>
    public interface IDI
    {
        /// <summary>Exports the saved part file eltPath (its faces and UCS frames).</summary>
        void Export(string eltPath, string basePath, EDIApplicationType type);
        /// <summary>Exports the faces of the listed bodies.</summary>
        void ExportEntities(ICimEntityList entities, string basePath, EDIApplicationType type);
    }
}
