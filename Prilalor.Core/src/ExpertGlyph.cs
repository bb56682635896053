namespace Prilalor.Core;

/// <summary>What one corner works on.</summary>
internal enum ExpertGlyph { Building, Room, Tree, Site, Plan, Product, Sofa, Brush }
