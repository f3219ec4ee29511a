// Part of the replacement of fo-dicom (stand-in, see README): the start-up registration calls.
// Codecs and rendering need no registration here, so the builder only records what was asked for.
namespace FellowOakDicom
{
    /// <summary>The services named at start-up.</summary>
    public sealed class DicomServiceCollection
    {
        internal List<Type> Registered { get; } = new List<Type>();
    }

    public static class DicomServiceCollectionExtensions
    {
        public static DicomServiceCollection AddFellowOakDicom(this DicomServiceCollection services) => services;

        public static DicomServiceCollection AddImageManager<TImageManager>(this DicomServiceCollection services)
        {
            services.Registered.Add(typeof(TImageManager));
            return services;
        }

        public static DicomServiceCollection AddTranscoderManager<TTranscoderManager>(this DicomServiceCollection services)
        {
            services.Registered.Add(typeof(TTranscoderManager));
            return services;
        }
    }

    public sealed class DicomSetupBuilder
    {
        private readonly DicomServiceCollection services = new DicomServiceCollection();

        public DicomSetupBuilder RegisterServices(Action<DicomServiceCollection> register)
        {
            register(services);
            return this;
        }

        public DicomSetupBuilder Build() => this;
    }
}
