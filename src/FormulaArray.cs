/*
 * A fixed-size grid of cell values for formulas whose result is an array. The constructor rejects
 * grids smaller than 1×1 or above 100000 cells with a #LIMIT! FormulaError, so 400×250 is accepted
 * and 400×251 is not. The size check multiplies in long, so large dimensions cannot overflow int.
 * Values yields the cells row by row.
 */
using System.Collections.Generic;

namespace wellavel;

/// <summary>Small dense value grid returned by array-producing formulas.</summary>
internal sealed class FormulaArray
{
    private readonly object[,] values;

    public int Rows => values.GetLength(0);
    public int Columns => values.GetLength(1);

    public object this[int row, int column]
    {
        get => values[row, column];
        set => values[row, column] = value;
    }

    public FormulaArray(int rows, int columns)
    {
        if (rows < 1 || columns < 1 || (long)rows * columns > 100000L)
            throw new FormulaError("#LIMIT!");
        values = new object[rows, columns];
    }

    public IEnumerable<object> Values()
    {
        foreach (object value in values)
            yield return value;
    }
}
