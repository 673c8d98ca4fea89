#include "TorusMontecarlo.h"
#include <cmath>

TorusMontecarlo::TorusMontecarlo()
    // Seeded from the system's entropy source, so objects created at the same moment draw different samples.
    : generator(std::random_device()()), uniform(0.0, 1.0)
{
}

double TorusMontecarlo::NextDouble()
{
    return uniform(generator);
}

void TorusMontecarlo::Calculate(int n, double &W, double &dW, double &X, double &dX, double &Y, double &dY, double &Z, double &dZ)
{
    //zero out the totals for accumulating the sums and sums of squares
    double w = 0.0, x = 0.0, y = 0.0, z = 0.0;
    double Sw = 0.0, Sqx = 0.0, Sqy = 0.0, Sqz = 0.0;

    double height = 0.2 * (std::exp(5.0) - std::exp(-5.0));
    double volume = 21 * height;
    for (int i = 1; i <= n; ++i)
    {
        double r_ = 1 + 3 * NextDouble();
        double x_ = -3 + 7 * NextDouble();
        double y_ = 0.00135 + height * NextDouble();
        double z_ = 0.2 * std::log(5 * y_);

        double rF = std::sqrt(r_ * r_ + x_ * x_) - 3;
        double F = z_ * z_ + rF * rF;
        if (F < 1)
        {
            ++w;
            x += r_;
            y += x_;
            z += z_;
            ++Sw;
            Sqx += r_ * r_;
            Sqy += x_ * x_;
            Sqz += z_ * z_;
        }
    }

    //finish the calculation, multiply by the volume
    W = volume * w / n;
    X = volume * x / n;
    Y = volume * y / n;
    Z = volume * z / n;

    //the error is sqrt((<F2>-<F>^2)/N), multiplied by the volume
    dW = volume * std::sqrt(((Sw / n) - std::pow(w / n, 2)) / n);
    dX = volume * std::sqrt(((Sqx / n) - std::pow(x / n, 2)) / n);
    dY = volume * std::sqrt(((Sqy / n) - std::pow(y / n, 2)) / n);
    dZ = volume * std::sqrt(((Sqz / n) - std::pow(z / n, 2)) / n);
}

// The C exports that TorusMontecarloPInvoke declares.
extern "C"
{
    TorusMontecarlo *CreateTorusMontecarlo()
    {
        return new TorusMontecarlo();
    }

    void DisposeTorusMontecarlo(TorusMontecarlo *pObject)
    {
        delete pObject;
    }

    void Calculate(TorusMontecarlo *pObject, int n, double *W, double *dW, double *X, double *dX, double *Y, double *dY, double *Z, double *dZ)
    {
        pObject->Calculate(n, *W, *dW, *X, *dX, *Y, *dY, *Z, *dZ);
    }
}
