using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Cross_platform.Shared.Protocol;

/// <summary>A message on the wire. Every non-abstract implementer in this assembly is a packet kind,
/// tagged by its type name.</summary>
public interface IPacket
{
}

/// <summary>
/// The wire codec shared by client and server: UTF-8 JSON of the packet with a "$t" type tag
/// (the packet's type name) as its first property. Public fields are included, so structs such as
/// InputCmd, SnapshotEntity and SimEvent travel as they are.
/// </summary>
public static class PacketCodec
{
    /// <summary>Every packet kind, found once by reflection.</summary>
    public static IReadOnlyList<Type> PacketTypes { get; } = typeof(IPacket).Assembly.GetTypes()
        .Where(t => typeof(IPacket).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
        .ToArray();

    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(IPacket)) return;
            info.PolymorphismOptions = new JsonPolymorphismOptions
            {
                TypeDiscriminatorPropertyName = "$t",
                UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
            };
            foreach (var t in PacketTypes)
                info.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(t, t.Name));
        });
        return new JsonSerializerOptions
        {
            TypeInfoResolver = resolver,
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };
    }

    public static byte[] Encode(IPacket packet) => JsonSerializer.SerializeToUtf8Bytes(packet, Options);

    /// <summary>The packet in <paramref name="data"/>; throws JsonException on bytes that are not one.</summary>
    public static IPacket Decode(ReadOnlySpan<byte> data) =>
        JsonSerializer.Deserialize<IPacket>(data, Options) ?? throw new JsonException("null packet");
}
