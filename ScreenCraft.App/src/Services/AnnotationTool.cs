namespace ScreenCraft.App.Services;

public enum AnnotationTool
{
    None,
    Text,
    Arrow,
    Box,
    Image,
}
