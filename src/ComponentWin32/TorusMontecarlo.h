#pragma once

#include <random>

// Native estimate of the torus integral, the same as TorusMontecarlodotNet.Calculate.
class TorusMontecarlo
{
public:
    TorusMontecarlo();
    void Calculate(int n, double &W, double &dW, double &X, double &dX, double &Y, double &dY, double &Z, double &dZ);

private:
    double NextDouble();

    // Each object draws from its own generator, so objects used on different threads share no state.
    std::mt19937_64 generator;
    std::uniform_real_distribution<double> uniform;
};
