using System;

namespace Mivinia.AutomationTools.Utility
{
	public static class ArrayHelper
	{
		/// <summary>
		/// In place, each cell becomes the mean of the original cells in [i - halfInterval, i +
		/// halfInterval] x [j - halfInterval, j + halfInterval], the window clipped at the edges.
		/// </summary>
		public static void ApplySimpleMovingAverageFilter(this double[,] data, int halfInterval)
		{
			int width = data.GetLength(0);
			int height = data.GetLength(1);
			var source = (double[,])data.Clone();

			for (int i = 0; i < width; i++)
			{
				for (int j = 0; j < height; j++)
				{
					double sum = 0;
					int count = 0;

					for (int x = Math.Max(0, i - halfInterval); x <= Math.Min(width - 1, i + halfInterval); x++)
					{
						for (int y = Math.Max(0, j - halfInterval); y <= Math.Min(height - 1, j + halfInterval); y++)
						{
							sum += source[x, y];
							count++;
						}
					}

					data[i, j] = sum / count;
				}
			}
		}
	}
}
