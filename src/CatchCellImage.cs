namespace mireRa;

/// <summary>
/// An image of one caught cell, as held in AppController.CatchCellImageList.
/// </summary>
public class CatchCellImage
{
}
