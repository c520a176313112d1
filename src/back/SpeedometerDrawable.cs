/*
 * Draws an analog speedometer from the Speed property on a MAUI canvas: a gradient dial with a
 * bright rim, a tick scale, a red needle, a hub and a units label. Draw paints these layers in
 * order, each over the last, and calls DrawTicks and DrawNeedle, which use the same 135°–405° arc.
 * The dial is sized to fit the smaller of the area's width and height.
 */
using System;
using Microsoft.Maui.Graphics;


namespace CYMEVIK.back
{
    public class SpeedometerDrawable : IDrawable
    {
        public float Speed { get; set; }
        public float MaxSpeed { get; set; } = 240f;

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            float cx = dirtyRect.Width / 2;
            float cy = dirtyRect.Height / 2;
            // Leaves a 10-unit margin so the rim stroke isn't clipped at the edge. For example, a
            // 200×300 area gives centre (100, 150) and radius 90.
            float radius = Math.Min(cx, cy) - 10;

            // === Внешний круг (градиент как кокпит) ===
            var gradient = new LinearGradientPaint
            {
                StartColor = Color.FromArgb("#001020"),
                EndColor = Color.FromArgb("#003355"),
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            // Gradient points are relative to the given rect, so the colour runs diagonally from
            // top-left to bottom-right across the whole area.
            canvas.SetFillPaint(gradient, new RectF(0, 0, dirtyRect.Width, dirtyRect.Height));
            canvas.FillCircle(cx, cy, radius);

            // === Внешняя светящаяся обводка ===
            canvas.StrokeColor = Color.FromArgb("#2EC4FF");
            canvas.StrokeSize = 3;
            canvas.DrawCircle(cx, cy, radius - 3);

            // === Циферблат (шкала) ===
            DrawTicks(canvas, cx, cy, radius);

            // === Стрелка ===
            DrawNeedle(canvas, cx, cy, radius, Speed);

            // === Центральная ось ===
            canvas.FillColor = Colors.Black;
            // Drawn after the needle, so the hub covers the needle's root.
            canvas.FillCircle(cx, cy, 8);
            canvas.StrokeColor = Colors.White;
            canvas.StrokeSize = 2;
            canvas.DrawCircle(cx, cy, 8);

            // === Единицы измерения ===
            canvas.FontColor = Colors.White;
            canvas.FontSize = 18;
            // Sits half a radius below the centre, inside the gap the scale leaves at the bottom.
            canvas.DrawString("km/h", cx, cy + radius / 2, HorizontalAlignment.Center);
        }

        private void DrawTicks(ICanvas canvas, float cx, float cy, float radius)
        {
            // Angles are in degrees with y pointing down, so 135° is lower-left and 405° (45°) is
            // lower-right. The scale sweeps 270° clockwise over the top and leaves a 90° gap at
            // the bottom.
            float startAngle = 135;   // 0 км/ч
            float endAngle = 405;     // 240 км/ч
            float sweep = endAngle - startAngle;

            // This gives 25 ticks, one every 10 km/h. For example, i = 120 gives 135 + 0.5 × 270 =
            // 270°, which is straight up.
            for (int i = 0; i <= 240; i += 10)
            {
                float angle = startAngle + (i / 240f) * sweep;
                double rad = Math.PI * angle / 180.0;

                bool isMajor = (i % 20 == 0);
                float len = isMajor ? 20 : 10;

                // Ticks end 10 units inside the radius; major ticks are 20 long and minor ticks
                // 10.
                float x1 = cx + (float)Math.Cos(rad) * (radius - len - 10);
                float y1 = cy + (float)Math.Sin(rad) * (radius - len - 10);
                float x2 = cx + (float)Math.Cos(rad) * (radius - 10);
                float y2 = cy + (float)Math.Sin(rad) * (radius - 10);

                canvas.StrokeSize = isMajor ? 4 : 2;
                canvas.StrokeColor = isMajor ? Colors.White : Color.FromArgb("#66FFFFFF");

                canvas.DrawLine(x1, y1, x2, y2);

                // Цифры для крупных делений
                if (isMajor)
                {
                    // Labels sit 50 units in, inside the tick ends, and only the 13 major ticks
                    // from 0 to 240 get one.
                    float tx = cx + (float)Math.Cos(rad) * (radius - 50);
                    float ty = cy + (float)Math.Sin(rad) * (radius - 50);
                    canvas.FontColor = Colors.White;
                    canvas.FontSize = 16;
                    canvas.DrawString(i.ToString(), tx, ty, HorizontalAlignment.Center);
                }
            }
        }

        private void DrawNeedle(ICanvas canvas, float cx, float cy, float radius, float speed)
        {
            float startAngle = 135;
            float endAngle = 405;
            float sweep = endAngle - startAngle;

            // Speeds outside 0..MaxSpeed pin the needle to the ends, so 300 draws at 405°. A speed
            // of 60 with MaxSpeed 240 gives 135 + 0.25 × 270 = 202.5°, pointing left and slightly
            // up.
            float clampedSpeed = Math.Clamp(speed, 0, MaxSpeed);
            float angle = startAngle + (clampedSpeed / MaxSpeed) * sweep;

            double rad = Math.PI * angle / 180.0;

            // The needle stops 60 units short of the rim, so it stays inside the labels at radius
            // − 50.
            float lineLength = radius - 60;

            float x = cx + (float)Math.Cos(rad) * lineLength;
            float y = cy + (float)Math.Sin(rad) * lineLength;

            canvas.StrokeColor = Colors.Red;
            canvas.StrokeSize = 5;
            canvas.DrawLine(cx, cy, x, y);
        }
    }
}
